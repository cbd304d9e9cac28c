/*
 * WestPay terminal settings named by IoTHubPropertyName, plus the Mapping pair that the Nets,
 * Planet and WestPay settings use for card-issuer lists. The constructor defaults the monitor
 * interval to 60000 and the timeout to ten seconds. Tid is the only Required value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace TORMEVEL.Contracts
{
	public class DesiredWestPaySettings
	{
		public const string IoTHubPropertyName = "WestPaySettings";

		public DesiredWestPaySettings()
		{
			TerminalMonitorInterval = 60000;
			TerminalMonitorTimeout = TimeSpan.FromSeconds(10);
		}

		public long TerminalMonitorInterval { get; set; }

		public string TerminalAddress { get; set; }
		public bool OverrideTransactionTimestamp { get; set; }

		public string Ppl { get; set; }
		public string Spdh { get; set; }

		[Required]
		public string Tid { get; set; }
		public List<Mapping> CardIssuerMapping { get; set; }
		public TimeSpan TerminalMonitorTimeout { get; set; }
	}

	public class Mapping
	{
		public Mapping(string from, string to)
		{
			From = from;
			To = to;
		}

		public Mapping()
		{
		}

		public string From { get; set; }
		public string To { get; set; }
	}
}

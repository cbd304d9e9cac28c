/*
 * Planet terminal settings named by IoTHubPropertyName. The constructor fills the local endpoint,
 * monitor interval and timeout interval. TerminalId is the only Required value and has no default,
 * and CardIssuerMapping stays null until assigned.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace TORMEVEL.Contracts
{
	public class DesiredPlanetSettings
	{
		public const string IoTHubPropertyName = "PlanetSettings";

		public DesiredPlanetSettings()
		{
			TerminalMonitorInterval = 60000;
			TerminalTimeoutInterval = 130000;
			TerminalLocalEndpoint = "http://localhost:1236";
		}

		public string TerminalLocalEndpoint { get; set; }

		[Required]
		public string TerminalId { get; set; }

		public long TerminalMonitorInterval { get; set; }

		public long TerminalTimeoutInterval { get; set; }

		public string RequesterLocationId { get; set; }

		public string TerminalModel { get; set; }

		public List<Mapping> CardIssuerMapping { get; set; }
	}
}

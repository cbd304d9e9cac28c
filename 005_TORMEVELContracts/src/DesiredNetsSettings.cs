/*
 * Nets terminal settings named by IoTHubPropertyName; the constructor defaults the monitor
 * interval to 60000 and the timeout to ten seconds, and CardIssuerMapping stays null until
 * assigned.
 */
using System;
using System.Collections.Generic;

namespace TORMEVEL.Contracts
{
	public class DesiredNetsSettings
	{
		public const string IoTHubPropertyName = "NetsSettings";

		public DesiredNetsSettings()
		{
			TerminalMonitorInterval = 60000;
			TerminalMonitorTimeout = TimeSpan.FromSeconds(10);
		}

		public long TerminalMonitorInterval { get; set; }

		public TimeSpan TerminalMonitorTimeout { get; set; }

		public List<Mapping> CardIssuerMapping { get; set; }
	}
}

/*
 * Health flags reported under monitors for RENVIDEX, both printers, the terminal and the box, with
 * a timestamp.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace TORMEVEL.Contracts
{
	public class ReportedMonitors
	{
		public const string IoTHubPropertyName = "monitors";

		[Required]
		public bool renvidexOk { get; set; }
		public bool kioskPrinterOk { get; set; }
        public bool restaurantPrinterOk { get; set; }
		public bool terminalOk { get; set; }
		public bool boxOk { get; set; }

		public DateTime time { get; set; }
	}
}

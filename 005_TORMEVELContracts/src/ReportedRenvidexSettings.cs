/*
 * Reported counterpart of DesiredRenvidexSettings, with the same address, port and Monitor fields
 * but no defaults.
 */
using System.ComponentModel.DataAnnotations;

namespace TORMEVEL.Contracts
{
    public class ReportedRenvidexSettings
    {
        public const string IoTHubPropertyName = "ReportedRenvidexSettings";

		[Required]
		public string ServerAddress { get; set; }

		[Required]
		[RegularExpression(@"^.+$")]
		public int ServerPort { get; set; }

		public MainMonitor Monitor { get; set; }
    }
}

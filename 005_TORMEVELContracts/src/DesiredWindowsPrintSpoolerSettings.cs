/*
 * Print spooler settings named by IoTHubPropertyName. The constructor fills every property,
 * including the three Required strings, so a new instance meets those checks unless a caller
 * clears the queue name, encoding or control code.
 */
using System.ComponentModel.DataAnnotations;

namespace TORMEVEL.Contracts
{
    public class DesiredWindowsPrintSpoolerSettings
    {
        public const string IoTHubPropertyName = "WindowsPrintSpoolerSettings";

        public DesiredWindowsPrintSpoolerSettings()
        {
            PrinterQueueName = "BTP-S80(180)(E)";
            Encoding = "IBM437";
            PrinterControlCode = "SNBC";
            TimeoutPrinting = 15000;
            MonitorInterval = 60000;
        }

        [Required]
        public string PrinterQueueName { get; set; }

        [Required]
        public string Encoding { get; set; }

        [Required]
        public string PrinterControlCode { get; set; }

        public int TimeoutPrinting { get; set; }

        public long MonitorInterval { get; set; }
    }
}

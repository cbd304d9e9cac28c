/*
 * Connection settings for the RENVIDEX server named by IoTHubPropertyName; a new instance points
 * at localhost port 8733, and Monitor stays null until assigned.
 */
using System.ComponentModel.DataAnnotations;

namespace TORMEVEL.Contracts
{
    public class DesiredRenvidexSettings
    {
        public const string IoTHubPropertyName = "DesiredRenvidexSettings";

        public DesiredRenvidexSettings()
        {
            ServerAddress = "localhost";
            ServerPort = 8733;
        }

		[Required]
        public string ServerAddress { get; set; }

		[Required]
        [RegularExpression(@"^.+$")]
        public int ServerPort { get; set; }

		public MainMonitor Monitor { get; set; }
    }
}

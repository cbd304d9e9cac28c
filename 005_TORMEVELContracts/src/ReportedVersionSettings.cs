/*
 * Reported installed version, the version being installed, and a free-form status string.
 */
namespace TORMEVEL.Contracts
{
    public class ReportedVersionSettings
    {
        public const string IoTHubPropertyName = "Version";

        public string Version { get; set; }

        public string InstallingVersion { get; set; }

        public string Status { get; set; }
    }
}

/*
 * Device facts reported under deviceInfo: the name, IP, versions of several components and the IoT
 * Hub connection type, all as plain strings.
 */
namespace TORMEVEL.Contracts
{
    public class ReportedDeviceInfo
    {
        public const string IoTHubPropertyName = "deviceInfo";

        public string deviceName { get; set; }
        public string deviceIp { get; set; }
        public string tormevelVersion { get; set; }

        public string shellVersion { get; set; }
        public string renvidexVersion { get; set; }

        public string iotHubConnectionType { get; set; }
    }
}

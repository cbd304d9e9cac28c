/*
 * The three connection states a connector exposes through Status.
 */
namespace TORMEVEL.IoTHub
{
    public enum IoTHubConnectorStatus
    {
        Connecting,
        Connected,
        Disconnected,
    }
}

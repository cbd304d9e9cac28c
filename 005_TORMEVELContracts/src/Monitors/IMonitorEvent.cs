/*
 * Declares the source and host fields that MonitorEvent and ModuleMonitorEvent both implement,
 * plus a three-level WarningLevel enum.
 */
namespace TORMEVEL.Contracts.Monitors
{
    public interface IMonitorEvent
    {
        string sourceType { get; set; }
        string sourceId { get; set; }

        string deviceIp { get; set; }
        string hostName { get; set; }
        int storeId { get; set;  }
    }
    public enum WarningLevel { ok, warning, error };
}

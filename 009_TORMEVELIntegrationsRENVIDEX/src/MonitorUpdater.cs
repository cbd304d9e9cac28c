/*
 * Restarts monitoring whenever the Monitor value in the desired renvidex settings no longer
 * matches the reported one. StartListeningToDesiredRenvidexSettingsChanges starts a background
 * loop and subscribes to desired-property changes on the connector. Each notification only pushes
 * a placeholder onto a shared queue. The loop drains that queue about once a second, and for each
 * entry it reads both property sets afresh and compares them. When they differ, the restart itself
 * is the StartMonitoring delegate passed to the constructor, called with the same connector.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using TORMEVEL.Contracts;
using TORMEVEL.IoTHub;
using TORMEVEL.Monitors;
using log4net;

namespace TORMEVEL.Integrations.RENVIDEX
{
    /// <summary>
    /// Restarts monitoring when the desired renvidex monitor settings differ from the reported ones.
    /// Notifications only mark that a check is due, and one background loop runs the checks one
    /// after another.
    /// </summary>
    public class MonitorUpdater
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MonitorUpdater));
        /// <summary>
        /// Holds only placeholder objects. The count is the number of checks still due, and the
        /// entries carry no data.
        /// </summary>
        private readonly Queue _renvidexSettingsChangesToProcess = new Queue();
        
        /// <summary>
        /// Holds the loop started by StartListeningToDesiredRenvidexSettingsChanges, which runs for
        /// the life of the process once started.
        /// </summary>
        private Task _processQueuedRenvidexSettingsChanges;
        
        private readonly IIoTHubConnector _iotHubConnector;
        /// <summary>
        /// Called with _iotHubConnector when the settings differ. Its task is awaited, so no other
        /// queued check runs until the restart has finished.
        /// </summary>
        private readonly Func<IIoTHubConnector, Task> _startMonitoringCallBack;
        private readonly DeviceMonitor _deviceMonitor;
        
        public MonitorUpdater(IIoTHubConnector iotHubConnector, Func<IIoTHubConnector, Task> StartMonitoring,
            DeviceMonitor deviceMonitor)
        {
            _iotHubConnector = iotHubConnector;
            _startMonitoringCallBack = StartMonitoring;
            _deviceMonitor = deviceMonitor;
        }

        public async Task StartListeningToDesiredRenvidexSettingsChanges()
        {
            Log.Info("Starting to listen for desired renvidex settings changes");

            // Each call to this method starts another loop over the same queue.
            _processQueuedRenvidexSettingsChanges =
                Task.Factory.StartNew(ProcessQueuedRenvidexSettingsChanges);
            
            await _iotHubConnector.OnDesiredPropertyChanged<DesiredRenvidexSettings>(() =>
            {
                Log.Info("Received information about desired renvidex settings");
                // The handler does no work itself; the loop rereads both property sets, so the
                // object enqueued here is only a signal.
                _renvidexSettingsChangesToProcess.Enqueue(new object());
                return Task.FromResult(true);
            }).ConfigureAwait(false);
        }

        private async Task ProcessQueuedRenvidexSettingsChanges()
        {
            while (true)
            {
                // Drains every entry before sleeping, so a burst of three notifications gives
                // three checks in a row, each reading the current properties.
                while (_renvidexSettingsChangesToProcess.Count > 0)
                {
                    _renvidexSettingsChangesToProcess.Dequeue();

                    // The entry is already dequeued, so a check that throws is logged and not
                    // retried, and the loop keeps running.
                    try
                    {
                        await CheckForRenvidexSettingsChanges().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Failed handling version update. Error message: {ex.Message}");
                    }
                }

                // With an empty queue the loop wakes once a second, so a notification can wait up
                // to about a second before its check starts.
                await Task.Delay(1000).ConfigureAwait(false);
            }
        }

        private async Task CheckForRenvidexSettingsChanges()
        {            
            var desiredRenvidexSettings = await _iotHubConnector.GetDesiredProperties<DesiredRenvidexSettings>().ConfigureAwait(false);
            var reportedRenvidexSettings =
                await _iotHubConnector.GetReportedProperties<ReportedRenvidexSettings>().ConfigureAwait(false);
            var desiredMonitorPropertyIfAny = desiredRenvidexSettings.Monitor;
            var reportedMonitorPropertyIfAny = reportedRenvidexSettings.Monitor;

            // A missing desired Monitor never triggers a restart, even when a reported Monitor is
            // set.
            if (desiredMonitorPropertyIfAny == null)
            {
                Log.Warn("Desired monitor is not set, ignoring desired version.");
            }
            else if (!desiredMonitorPropertyIfAny.Equals(reportedMonitorPropertyIfAny))
            {
                // The comparison calls the desired Monitor's Equals with the reported one as
                // argument. A null reported Monitor normally compares unequal and so causes a
                // restart.
                Log.Warn("Desired renvidex settings monitor differs from reported. Restarting monitors.");

                await _startMonitoringCallBack.Invoke(_iotHubConnector);
                return;
            }
            else
            {
                Log.Info("The reported renvidex settings monitor is already the same as the desired renvidex settings monitor. No update needed.");
                return;
            }
        }
    }
}

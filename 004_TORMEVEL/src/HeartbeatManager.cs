/*
 * Sends a periodic heartbeat to the IoT hub. The constructor only creates and wires a two-minute
 * timer, so nothing is sent until StartSendingHeartbeats starts it; from then on each tick reports
 * a status whose service section carries the current UTC time.
 */
using TORMEVEL.IoTHub;
using System;
using System.Timers;

namespace TORMEVEL
{
    class HeartbeatManager
    {
        private Timer _heartbeatTimer;

        private IIoTHubConnector _iotHubConnector;

        public HeartbeatManager(IIoTHubConnector _iotHubConnector)
        {
            this._iotHubConnector = _iotHubConnector;
            _heartbeatTimer = new Timer(TimeSpan.FromMinutes(2).TotalMilliseconds);
            _heartbeatTimer.Elapsed += _heartbeatTimer_Elapsed;
            // AutoReset keeps the timer firing every interval instead of only once.
            _heartbeatTimer.AutoReset = true;
        }

        private void _heartbeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _iotHubConnector.SetReportedProperties(new TORMEVEL.Contracts.ReportedStatus()
            {
                TormevelService = new TORMEVEL.Contracts.ReportedStatus.TormevelServiceStatus
                {
                    HeartbeatUtc = DateTime.UtcNow
                }
            });
        }

        internal void StartSendingHeartbeats()
        {
            _heartbeatTimer.Start();
        }
    }
}

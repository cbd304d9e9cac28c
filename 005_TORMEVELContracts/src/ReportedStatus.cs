/*
 * Reported service status holding one nested record with a UTC heartbeat time.
 */
using System;

namespace TORMEVEL.Contracts
{
    public class ReportedStatus
    {
        public const string IoTHubPropertyName = "Status";

        public TormevelServiceStatus TormevelService { get; set; }

        public class TormevelServiceStatus
        {
            public DateTime HeartbeatUtc { get; set; }
        }
    }
}

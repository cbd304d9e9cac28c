/*
 * Status the device reports under currentStatus, with a free-text reason and a time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace TORMEVEL.Contracts
{
    public class ReportedCurrentStatus
    {
        public const string IoTHubPropertyName = "currentStatus";

        /// <summary>
        /// Uses the same pattern as the desired Status, so only the exact words Open, Closed,
        /// Opening or Closing pass.
        /// </summary>
        [Required, RegularExpression("^" + DesiredKioskSettings.Statuses.Open + "$|^" + DesiredKioskSettings.Statuses.Closed + "$|^" + DesiredKioskSettings.Statuses.Opening + "$|^" + DesiredKioskSettings.Statuses.Closing + "$")]
        public string status { get; set; }

		public string reason { get; set; }

        public DateTime time { get; set; }
    }
}

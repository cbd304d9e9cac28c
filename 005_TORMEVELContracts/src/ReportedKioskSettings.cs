/*
 * Kiosk settings as reported back, sharing the Settings property name and the Closed default
 * status with DesiredKioskSettings.
 */
using System.ComponentModel.DataAnnotations;

namespace TORMEVEL.Contracts
{
	public class ReportedKioskSettings
	{
		public const string IoTHubPropertyName = "Settings";

		public const string DefaultStatus = DesiredKioskSettings.Statuses.Closed;

		public ReportedKioskSettings()
		{
			Status = DefaultStatus;
		}

		/// <summary>
		/// Not Required, so validation accepts a missing SettingsId.
		/// </summary>
		[RegularExpression(@"^.+$")]
		public string SettingsId { get; set; }

		/// <summary>
		/// Accepts only the four exact status words.
		/// </summary>
		[Required, RegularExpression("^" + DesiredKioskSettings.Statuses.Open + "$|^" + DesiredKioskSettings.Statuses.Closed + "$|^" + DesiredKioskSettings.Statuses.Opening + "$|^" + DesiredKioskSettings.Statuses.Closing + "$")]
		public string Status { get; set; }

		public string StatusReason { get; set; }

		[Required, RegularExpression(@"^https?://.+$")]
		public string Url { get; set; }

		public ReceiptSettings ReceiptSettings { get; set; }

		public string DeviceName { get; set; }
		public string DeviceIp { get; set; }
		public string SupportedReceiptTypes { get; set; }
	}
}

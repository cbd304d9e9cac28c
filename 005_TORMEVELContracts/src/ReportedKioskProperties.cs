/*
 * Groups the reported sections: current status, version, ChipDna settings, service status and
 * device info.
 */
namespace TORMEVEL.Contracts
{
	public class ReportedKioskProperties
	{
		public ReportedCurrentStatus currentStatus { get; set; }

		public ReportedVersionSettings versionSettings { get; set; }
		public ChipDnaSettings ChipDnaSettings { get; set; }

		public ReportedStatus Status { get; set; }

        public ReportedDeviceInfo deviceInfo { get; set; }

    }
}

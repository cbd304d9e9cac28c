/*
 * Groups a device's id and ETag with its desired and reported kiosk property sets.
 */
namespace TORMEVEL.Contracts
{
    public class KioskData
    {
        public string ETag { get; set; }
        public string DeviceId { get; set; }
        public DesiredKioskProperties DesiredProperties { get; set; }
        public ReportedKioskProperties ReportedProperties { get; set; }
    }
}

/*
 * Carries desired kiosk settings together with a ConnectionOk flag.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
    public class DesiredKioskSettingsMessage : KioskMessageBase
    {
        public DesiredKioskSettings Settings { get; set; }

        public bool ConnectionOk { get; set; }
    }
}

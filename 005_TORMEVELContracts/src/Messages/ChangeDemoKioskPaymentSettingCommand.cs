/*
 * Command carrying one flag that says whether kiosk payment should be enabled.
 */
namespace TORMEVEL.Contracts.Messages
{
    public class ChangeDemoKioskPaymentSettingCommand
    {
        public bool EnableKioskPayment { get; set; }
    }
}

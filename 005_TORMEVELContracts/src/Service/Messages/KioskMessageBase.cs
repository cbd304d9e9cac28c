/*
 * Base message that stamps each instance with its runtime full type name, so a PingMessage reports
 * 'TORMEVEL.Contracts.Service.Messages.PingMessage'.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
    public class KioskMessageBase
    {
        public KioskMessageBase()
        {
            MessageTypeName = this.GetType().FullName;
        }

        public string MessageTypeName { get; set; }
    }
}

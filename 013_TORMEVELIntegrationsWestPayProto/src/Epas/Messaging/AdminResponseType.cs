/*
 * Admin response body; it holds only the terminal's Response element.
 */
namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    public class AdminResponseType
    {
        public ResponseType Response { get; set; }
    }
}

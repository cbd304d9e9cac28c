/*
 * Body of a LoginResponse element, holding only the terminal's Response to a login.
 */
namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    public class LoginResponseType
    {
        public ResponseType Response { get; set; }
    }
}

/*
 * Body of a ReconciliationResponse element, holding only the terminal's Response result.
 */
namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    public class ReconciliationResponseType
    {
        public ResponseType Response { get; set; }
    }
}

/*
 * Builds a reconciliation request that takes no arguments; its body asks the terminal for a sale
 * reconciliation, and its Category marks it as a Reconciliation message.
 */
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests
{
    public class ReconciliationRequest : EpasRequest<ReconciliationRequestType>
    {
        public override EpasMessageCategory Category => EpasMessageCategory.Reconciliation;

        public override ReconciliationRequestType Body { get; }

        public ReconciliationRequest()
        {
            Body = new ReconciliationRequestType
            {
                ReconciliationType = "SaleReconciliation"
            };
        }
    }
}

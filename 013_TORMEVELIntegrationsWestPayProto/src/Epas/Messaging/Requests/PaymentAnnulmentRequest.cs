/*
 * Turns a JSON transaction token into a customer-cancel reversal of the original transaction. The
 * body names the transaction's terminal ID and timestamp and reverses the full authorized amount.
 * The parsed token is kept, so PaymentAnnulmentCommand can fall back to its AuthorizedAmount.
 */
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body;
using Newtonsoft.Json;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests
{
    public class PaymentAnnulmentRequest : EpasRequest<ReversalRequestType>
    {
        public override EpasMessageCategory Category => EpasMessageCategory.Reversal;

        public override ReversalRequestType Body { get; }

        internal WestTransactionToken Token { get; }

        public PaymentAnnulmentRequest(string transactionToken)
        {
            // Malformed JSON makes the constructor throw before any body is built.
            Token = JsonConvert.DeserializeObject<WestTransactionToken>(transactionToken);

            // ReversedAmountSpecified is set so ReversedAmount counts as present in the body.
            Body = new ReversalRequestType
            {
                ReversalReason = "CustCancel",
                OriginalTransaction = new OriginalTransactionType
                {
                    POITransactionID = new TransactionIdentificationType
                    {
                        TransactionID = Token.OriginalTransactionId,
                        TimeStamp = Token.Timestamp
                    }
                },
                ReversedAmount = Token.AuthorizedAmount,
                ReversedAmountSpecified = true
            };
        }
    }
}

/*
 * Builds the same reversal body as PaymentAnnulmentRequest from a JSON transaction token. It is a
 * customer cancel that names the original terminal transaction ID and timestamp and reverses the
 * token's full authorized amount.
 */
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body;
using Newtonsoft.Json;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests
{
    public class PaymentReversalRequest : EpasRequest<ReversalRequestType>
    {
        public override EpasMessageCategory Category => EpasMessageCategory.Reversal;

        public override ReversalRequestType Body { get; }

        internal WestTransactionToken Token { get; }

        public PaymentReversalRequest(string transactionToken)
        {
            // Malformed JSON makes the constructor throw before the body exists.
            Token = JsonConvert.DeserializeObject<WestTransactionToken>(transactionToken);

            // ReversedAmountSpecified is set so ReversedAmount, copied from the token, counts as
            // present.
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

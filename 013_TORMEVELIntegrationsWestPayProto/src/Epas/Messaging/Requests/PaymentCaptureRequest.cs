/*
 * Turns a JSON transaction token into a payment body of type "Completion" that points at an
 * earlier transaction by its terminal ID and timestamp.
 */
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body;
using Newtonsoft.Json;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests
{
    public class PaymentCaptureRequest : EpasRequest<PaymentRequestType>
    {
        public override EpasMessageCategory Category => EpasMessageCategory.Payment;

        public override PaymentRequestType Body { get; }

        internal WestTransactionToken Token { get; }

        public PaymentCaptureRequest(string transactionToken)
        {
            // Malformed JSON makes the constructor throw before the body exists.
            Token = JsonConvert.DeserializeObject<WestTransactionToken>(transactionToken);

            // Unlike PaymentRequest, no SaleData and no requested amount are set. The body carries
            // only the payment type and the original transaction reference.
            Body = new PaymentRequestType
            {
                PaymentData = new PaymentDataType
                {
                    PaymentType = "Completion",
                    OriginalTransaction = new OriginalTransactionType
                    {
                        POITransactionID = new TransactionIdentificationType
                        {
                            TransactionID = Token.OriginalTransactionId,
                            TimeStamp = Token.Timestamp
                        }
                    }
                }
            };
        }
    }
}

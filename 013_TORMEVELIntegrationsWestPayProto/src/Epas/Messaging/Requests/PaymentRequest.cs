/*
 * Builds a normal payment body for a given amount and currency and asks the terminal to wait for
 * card removal before finishing.
 */
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body;
using System;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests
{
    public class PaymentRequest : EpasRequest<PaymentRequestType>
    {
        public override EpasMessageCategory Category => EpasMessageCategory.Payment;

        public override PaymentRequestType Body { get; }

        /// <summary>
        /// Amount and currency go into the body as given. RequestedAmountSpecified is set so the
        /// amount counts as present.
        /// </summary>
        public PaymentRequest(decimal amount, string currency)
        {
            // The sale transaction ID is left empty, and only its timestamp, taken in UTC at
            // construction, is filled. WaitCardRemoval is a string field, so the flag is the text
            // "true".
            Body = new PaymentRequestType
            {
                SaleData = new SaleDataType
                {
                    SaleTransactionID = new TransactionIdentificationType
                    {
                        TransactionID = String.Empty,
                        TimeStamp = DateTime.UtcNow
                    }
                },
                PaymentTransaction = new PaymentTransactionType
                {
                    AmountsReq = new AmountsReqType
                    {
                        Currency = currency,
                        RequestedAmount = amount,
                        RequestedAmountSpecified = true
                    },
                    TransactionConditions = new TransactionConditionsType
                    {
                        WaitCardRemoval = "true"
                    }
                },
                PaymentData = new PaymentDataType
                {
                    PaymentType = "Normal"
                }
            };
        }
    }
}

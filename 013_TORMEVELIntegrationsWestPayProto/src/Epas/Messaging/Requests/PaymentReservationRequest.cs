/*
 * Builds a payment body that reserves an amount instead of charging it. It has the same shape as
 * PaymentRequest, with payment type "OneTimeReservation" in place of "Normal".
 */
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body;
using System;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests
{
    public class PaymentReservationRequest : EpasRequest<PaymentRequestType>
    {
        public override EpasMessageCategory Category => EpasMessageCategory.Payment;

        public override PaymentRequestType Body { get; }

        /// <summary>
        /// Amount and currency go into the body as given, and RequestedAmountSpecified is set so
        /// the amount counts as present.
        /// </summary>
        public PaymentReservationRequest(decimal amount, string currency)
        {
            // The sale transaction ID stays empty with a UTC timestamp from construction time.
            // Card removal is awaited through the string "true", and only the payment type differs
            // from PaymentRequest.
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
                    PaymentType = "OneTimeReservation"
                }
            };
        }
    }
}

/*
 * Result of capturing a payment, adding the captured amount, the transaction ID and a UTC time to
 * the shared result fields.
 */
using System;

namespace TORMEVEL.Integrations.WestPay.Protocols.Results
{
    public class PaymentCaptureResult : CommandResult<PaymentCaptureResult>, ICommandResult
    {
        public decimal CapturedAmount { get; set; }
        public string TransactionId { get; set; }
        public DateTime UtcTimestamp { get; set; }
    }
}

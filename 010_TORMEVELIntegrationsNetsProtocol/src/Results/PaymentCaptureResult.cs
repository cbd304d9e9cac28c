/*
 * Result of capturing a payment: captured amount, transaction id and UTC time, plus the shared
 * result fields.
 */
using System;

namespace TORMEVEL.Integrations.Nets.Protocols.Results
{
    public class PaymentCaptureResult : CommandResult<PaymentCaptureResult>, ICommandResult
    {
        public decimal CapturedAmount { get; set; }
        public string TransactionId { get; set; }
        public DateTime UtcTimestamp { get; set; }
    }
}

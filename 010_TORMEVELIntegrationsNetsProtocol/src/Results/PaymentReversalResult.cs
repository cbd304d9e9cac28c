/*
 * Result of reversing a payment: reversed amount, transaction id and UTC time, plus the shared
 * result fields.
 */
using System;

namespace TORMEVEL.Integrations.Nets.Protocols.Results
{
    public class PaymentReversalResult : CommandResult<PaymentReversalResult>, ICommandResult
    {
        public decimal ReversedAmount { get; set; }
        public string TransactionId { get; set; }
        public DateTime UtcTimestamp { get; set; }
    }
}

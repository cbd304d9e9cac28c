/*
 * Result of reversing a payment, adding the reversed amount, the transaction ID and a UTC time to
 * the shared result fields.
 */
using System;

namespace TORMEVEL.Integrations.WestPay.Protocols.Results
{
    public class PaymentReversalResult : CommandResult<PaymentReversalResult>, ICommandResult
    {
        public decimal ReversedAmount { get; set; }
        public string TransactionId { get; set; }
        public DateTime UtcTimestamp { get; set; }
    }
}

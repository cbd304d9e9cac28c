/*
 * Result of annulling a payment, adding the amount, the transaction ID and a UTC time to the
 * shared command result fields.
 */
using System;

namespace TORMEVEL.Integrations.WestPay.Protocols.Results
{
    public class PaymentAnnulmentResult : CommandResult<PaymentAnnulmentResult>, ICommandResult
    {
        public decimal Amount { get; set; }
        public string TransactionId { get; set; }
        public DateTime UtcTimestamp { get; set; }
    }
}

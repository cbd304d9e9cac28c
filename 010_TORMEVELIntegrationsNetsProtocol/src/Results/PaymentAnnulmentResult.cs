/*
 * Result of annulling a payment: amount, transaction id and UTC time, plus the shared
 * CommandResult fields.
 */
using System;

namespace TORMEVEL.Integrations.Nets.Protocols.Results
{
    public class PaymentAnnulmentResult : CommandResult<PaymentAnnulmentResult>, ICommandResult
    {
        public decimal Amount { get; set; }
        public string TransactionId { get; set; }
        public DateTime UtcTimestamp { get; set; }
    }
}

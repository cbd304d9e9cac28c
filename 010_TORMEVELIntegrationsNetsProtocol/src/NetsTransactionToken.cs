/*
 * Mutable holder, internal to the assembly, for a transaction's amount, original id, timestamp and
 * optional data; it has no logic.
 */
using System;

namespace TORMEVEL.Integrations.Nets.Protocols
{
    class NetsTransactionToken
    {
        public decimal Amount { get; set; }
        public string OriginalTransactionId { get; set; }
        public DateTime Timestamp { get; set; }
        public string OptionalData { get; set;}
    }
}

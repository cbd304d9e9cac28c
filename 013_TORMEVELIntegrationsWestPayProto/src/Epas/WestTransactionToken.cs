/*
 * Data holder for an authorized amount, the original transaction id, a validity date string and a
 * timestamp.
 */
using System;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas
{
    internal class WestTransactionToken
    {
        public decimal AuthorizedAmount { get; set; }
        public string OriginalTransactionId { get; set; }
        public string ValidityDate { get; set; }
        public DateTime Timestamp { get; set; }
    }
}

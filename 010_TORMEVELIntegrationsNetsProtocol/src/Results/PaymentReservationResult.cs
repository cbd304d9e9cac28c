/*
 * Result of reserving an amount. It holds the authorized amount, the card, CVM and EMV details, a
 * validity date, and a TransactionToken string of the kind the annul, capture and reverse calls on
 * PaymentTerminal take.
 */
using System;

namespace TORMEVEL.Integrations.Nets.Protocols.Results
{
    public class PaymentReservationResult : CommandResult<PaymentReservationResult>,  ICommandResult
    {
        public decimal AuthorizedAmount { get; set; }
        public string BankAgent { get; set; }
        public CardData CardInfo { get; set; }
        public CardholderVerificationMethod Cvm { get; set; }
        public string Currency { get; set; }
        public EmvData EmvInfo { get; set; }
        public string StoreNumber { get; set; }
        public string TransactionId { get; set; }
        public string TerminalId { get; set; }
        public string TransactionToken { get; set; }
        public DateTime UtcTimestamp { get; set; }
        public DateTime ValidityDate { get; set; }
    }
}

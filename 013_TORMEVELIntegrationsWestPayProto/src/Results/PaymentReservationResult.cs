/*
 * Result of reserving a payment amount, carrying authorization, card, EMV and terminal details
 * along with a validity date.
 */
using System;

namespace TORMEVEL.Integrations.WestPay.Protocols.Results
{
    public class PaymentReservationResult : CommandResult<PaymentReservationResult>, ICommandResult
    {
        public string BankAgent { get; set; }
        public decimal AuthorizedAmount { get; set; }
        public string Currency { get; set; }
        public string StoreNumber { get; set; }
        public string TransactionId { get; set; }
        public string TerminalId { get; set; }
        public CardholderVerificationMethod Cvm { get; set; }
        public EmvData EmvInfo { get; set; }
        public CardData CardInfo { get; set; }
        public DateTime ValidityDate { get; set; }
        /// <summary>
        /// PaymentTerminal's annul, capture and reverse methods each take a transaction token
        /// string as their input.
        /// </summary>
        public string TransactionToken { get; set; }
        public DateTime UtcTimestamp { get; set; }
    }
}

/*
 * Result of a card payment, with amount, terminal and card details, EMV data, receipt text and an
 * optional timestamp.
 */
using System;

namespace TORMEVEL.Integrations.WestPay.Protocols.Results
{
    public class PaymentResult : CommandResult<PaymentResult>, ICommandResult
    {
        public decimal Amount { get; set; }
        public string BankAgent { get; set; }
        public string TerminalId { get; set; }
        public string StoreNumber { get; set; }
        public string ReferenceNumber { get; set; }
        public CardData CardInfo { get; set; }
        public CardholderVerificationMethod Cvm { get; set; }
        public EmvData EmvInfo { get; set; }
        public string TransactionReceipt { get; set; }
        public DateTime? Timestamp { get; set; }

        public string TransactionToken { get; set; }

        /// <summary>
        /// CardInfo?. leaves the card number and issuer empty when CardInfo is null; the receipt,
        /// token, CVM and EMV data are left out of this summary.
        /// </summary>
        public override string ToString()
        {
            return
                $"Result: {Success}, Error: {Error}, BankAgent: {BankAgent}, TID: {TerminalId}, Store: {StoreNumber}, Amount: {Amount}, Ref: {ReferenceNumber}, CardNumb: {CardInfo?.MaskedPan}, CardIssuer: {CardInfo?.Issuer}, Timestamp: {Timestamp}"; 
        }
    }
}

/*
 * Result of a payment. It carries the amount, bank agent, terminal and store identifiers, card,
 * CVM and EMV details, a receipt and an optional timestamp, alongside the shared success and error
 * fields.
 */
using System;

namespace TORMEVEL.Integrations.Nets.Protocols.Results
{
    public class PaymentResult : CommandResult<PaymentResult>, ICommandResult
    {
        public decimal Amount { get; set;  }
        public string BankAgent { get; set;  }
        public string TerminalId { get; set;  }
        public string StoreNumber { get; set;  }
        public string ReferenceNumber { get; set; }
        public CardData CardInfo { get; set; }
        public CardholderVerificationMethod Cvm { get; set; }
        public EmvData EmvInfo { get; set; }
        public string TransactionReceipt { get; set; }
        public DateTime? Timestamp { get; set;  }
        public string TransactionToken { get; set; }

        /// <summary>
        /// Builds a one-line log summary from Success, Error and selected fields. A null CardInfo
        /// makes the card number and issuer print as empty, and a null Timestamp also prints empty.
        /// The receipt, token, CVM and EMV data are left out.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "Result: {0}, " +
                "Error: {1}, " +
                "BankAgent: {2}, " +
                "TID: {3}, " +
                "Store: {4}, " +
                "Amount: {5}, " +
                "Ref: {6}, " +
                "CardNumb: {7}, " +
                "CardIssuer: {8}, " +
                "Timestamp: {9}",
                Success,
                Error,
                BankAgent,
                TerminalId,
                StoreNumber,
                Amount,
                ReferenceNumber,
                CardInfo?.MaskedPan,
                CardInfo?.Issuer,
                Timestamp);
        }
    }
}

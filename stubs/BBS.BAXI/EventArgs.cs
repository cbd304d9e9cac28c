// Stand-in for the vendor BAXI control (BBS.BAXI): the argument and event types of BaxiCtrl that 010 uses.
using System;

namespace BBS.BAXI
{
    public delegate void DisplayTextEventHandler(object sender, DisplayTextEventArgs e);
    public delegate void BaxiErrorEventHandler(object sender, BaxiErrorEventArgs e);
    public delegate void JsonReceivedHandler(object sender, JsonReceivedArgs e);
    public delegate void LastFinancialResultEventHandler(object sender, LastFinancialResultEventArgs e);
    public delegate void LocalModeEventHandler(object sender, LocalModeEventArgs e);
    public delegate void PrintTextEventHandler(object sender, PrintTextEventArgs e);
    public delegate void StdRspReceivedHandler(object sender, StdRspReceivedArgs e);
    public delegate void TerminalReadyEventHandler(object sender, TerminalReadyEventArgs e);
    public delegate void TLDReceivedHandler(object sender, TLDReceivedArgs e);

    /// <summary>Amounts in öre; Type1..3 are the transaction type codes.</summary>
    public class TransferAmountArgs
    {
        public string OperID { get; set; }
        public int Amount1 { get; set; }
        public byte Type1 { get; set; }
        public int Amount2 { get; set; }
        public byte Type2 { get; set; }
        public int Amount3 { get; set; }
        public byte Type3 { get; set; }
        public string HostData { get; set; }
        public string ArticleDetails { get; set; }
        public string PaymentConditionCode { get; set; }
        public string AuthCode { get; set; }
        public string OptionalData { get; set; }
    }

    public class AdministrationArgs
    {
        public AdministrationArgs(int admCode, string operId)
        {
            AdmCode = admCode;
            OperID = operId;
        }

        public int AdmCode { get; }
        public string OperID { get; }
    }

    /// <summary>
    /// This class has no members in this stub, so SendTLD gets nothing to send. The real argument
    /// class carries the TLD data meant for the terminal.
    /// </summary>
    public class SendTldArgs
    {
    }

    /// <summary>The fields of a financial transaction's result; Timestamp is yyyyMMddHHmmss.</summary>
    public abstract class TransactionResultEventArgs : EventArgs
    {
        public int Result { get; set; }
        public int RejectionSource { get; set; }
        public string RejectionReason { get; set; }
        public int VerificationMethod { get; set; }
        public int AccumulatorUpdate { get; set; }
        public int IssuerId { get; set; }
        public int SurchargeAmount { get; set; }
        public int TipAmount { get; set; }
        public int TotalAmount { get; set; }
        public string TCC { get; set; }
        public string AccountType { get; set; }
        public string BankAgent { get; set; }
        public string AcquirerMerchantID { get; set; }
        public string AED { get; set; }
        public string AID { get; set; }
        public string ATC { get; set; }
        public string CardIssuerName { get; set; }
        public string EncryptedPAN { get; set; }
        public string IAC { get; set; }
        public string OptionalData { get; set; }
        public string OrganisationNumber { get; set; }
        public string ResponseCode { get; set; }
        public string SequenceNumber { get; set; }
        public string SessionNumber { get; set; }
        public string StanAuth { get; set; }
        public string TerminalID { get; set; }
        public string Timestamp { get; set; }
        public string TruncatedPan { get; set; }
        public string TSI { get; set; }
        public string TVR { get; set; }
    }

    /// <summary>Result 0 approved financial transaction, 1 administration done, 2 rejected, 99 terminal lost.</summary>
    public class LocalModeEventArgs : TransactionResultEventArgs
    {
    }

    public class LastFinancialResultEventArgs : TransactionResultEventArgs
    {
    }

    public class BaxiErrorEventArgs : EventArgs
    {
        public int ErrorCode { get; set; }
        public string ErrorString { get; set; }
    }

    public class DisplayTextEventArgs : EventArgs
    {
        public DisplayTextEventArgs(int displayTextSourceId, int displayTextId, string displayText)
        {
            DisplayTextSourceID = displayTextSourceId;
            DisplayTextID = displayTextId;
            DisplayText = displayText;
        }

        public int DisplayTextSourceID { get; }
        public int DisplayTextID { get; }
        public string DisplayText { get; }
    }

    public class PrintTextEventArgs : EventArgs
    {
        public PrintTextEventArgs(string printText)
        {
            PrintText = printText;
        }

        public string PrintText { get; }
    }

    public class StdRspReceivedArgs : EventArgs
    {
        public string Response { get; set; }
    }

    /// <summary>TldData holds records: tag (4 ASCII) 0x1F length (4 ASCII digits) 0x1F value 0x1E.</summary>
    public class TLDReceivedArgs : EventArgs
    {
        public string TldType { get; set; }
        public byte[] TldData { get; set; }
    }

    public class TerminalReadyEventArgs : EventArgs
    {
    }

    public class JsonReceivedArgs : EventArgs
    {
    }
}

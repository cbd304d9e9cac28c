/*
 * PrintRequestType is the XML shape of a PrintRequest body as XmlSerializer maps it: a PrintOutput
 * holding the receipt text, and a ReceiptData block of card, EMV and authorisation details. Child
 * objects become nested elements, and members marked XmlAttribute become attributes of their own
 * element. Each text line is a separate, repeated element whose content is the line itself.
 */
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    /// <summary>
    /// A receipt the terminal asks the sale system to print during a transaction: its text lines,
    /// and (WestPay's addition) the transaction's card, EMV and authorisation data.
    /// </summary>
    public class PrintRequestType
    {
        public PrintOutputType PrintOutput { get; set; }

        public ReceiptDataType ReceiptData { get; set; }
    }

    public class PrintOutputType
    {
        public OutputContentType OutputContent { get; set; }

        /// <summary>
        /// CustomerReceipt or CashierReceipt.
        /// </summary>
        [XmlAttribute]
        public string DocumentQualifier { get; set; }
    }

    public class OutputContentType
    {
        /// <summary>
        /// XmlElement on the array writes each line as a sibling OutputText element directly under
        /// OutputContent, with no wrapping array element around them.
        /// </summary>
        [XmlElement("OutputText")]
        public OutputTextType[] OutputText { get; set; }
    }

    public class OutputTextType
    {
        /// <summary>
        /// XmlText makes Value the element's character content, so
        /// &lt;OutputText&gt;Total&lt;/OutputText&gt; reads into Value as "Total".
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }

    public class ReceiptDataType
    {
        public ReceiptCardDataType CardData { get; set; }

        public ReceiptEmvDataType EmvData { get; set; }

        public AuthorisationDataType AuthorisationData { get; set; }

        [XmlAttribute]
        public string BankAgentName { get; set; }

        [XmlAttribute]
        public string AcquirerReference { get; set; }

        [XmlAttribute]
        public string TerminalId { get; set; }
    }

    public class ReceiptCardDataType
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string MaskedPan { get; set; }
    }

    public class ReceiptEmvDataType
    {
        [XmlAttribute]
        public string ApplicationId { get; set; }

        [XmlAttribute]
        public string Tvr { get; set; }

        [XmlAttribute]
        public string Tsi { get; set; }

        [XmlAttribute]
        public string ResponseCode { get; set; }
    }

    public class AuthorisationDataType
    {
        [XmlAttribute]
        public string IdMethod { get; set; }

        [XmlAttribute]
        public string PosEntryMode { get; set; }
    }
}

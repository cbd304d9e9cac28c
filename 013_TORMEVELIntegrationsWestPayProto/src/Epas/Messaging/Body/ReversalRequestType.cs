using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body
{
    /// <summary>
    /// Body of a reversal of the original transaction.
    /// </summary>
    public class ReversalRequestType
    {
        public OriginalTransactionType OriginalTransaction { get; set; }

        [XmlAttribute]
        public string ReversalReason { get; set; }

        [XmlAttribute]
        public decimal ReversedAmount { get; set; }

        [XmlIgnore]
        public bool ReversedAmountSpecified { get; set; }
    }
}

using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body
{
    /// <summary>
    /// Body of an abort: the request to abort, by service id and category, and why.
    /// </summary>
    public class AbortRequestType
    {
        public MessageReferenceType MessageReference { get; set; }

        public string AbortReason { get; set; }
    }

    public class MessageReferenceType
    {
        [XmlAttribute]
        public string MessageCategory { get; set; }

        [XmlAttribute]
        public string ServiceID { get; set; }
    }
}

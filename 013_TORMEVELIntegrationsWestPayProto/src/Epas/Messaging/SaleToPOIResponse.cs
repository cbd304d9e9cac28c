using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    /// <summary>
    /// Envelope of a response to a service request; the element name of Item picks its type.
    /// </summary>
    [XmlRoot(IsNullable = false)]
    public class SaleToPOIResponse : IEpasMessageEnvelope
    {
        public MessageHeaderType MessageHeader { get; set; }

        [XmlElement("LoginResponse", typeof(LoginResponseType))]
        [XmlElement("PaymentResponse", typeof(PaymentResponseType))]
        [XmlElement("ReversalResponse", typeof(ReversalResponseType))]
        [XmlElement("ReconciliationResponse", typeof(ReconciliationResponseType))]
        [XmlElement("AdminResponse", typeof(AdminResponseType))]
        public object Item { get; set; }

        public ContentInformationType SecurityTrailer { get; set; }
    }
}

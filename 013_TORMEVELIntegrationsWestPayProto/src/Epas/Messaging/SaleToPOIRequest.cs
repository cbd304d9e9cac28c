using System.Xml.Serialization;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    /// <summary>
    /// Envelope of a request or notification: the sale system's service requests, and the
    /// terminal's print requests and event notifications. The element name of Item picks its type.
    /// </summary>
    [XmlRoot(IsNullable = false)]
    public class SaleToPOIRequest : IEpasMessageEnvelope
    {
        public MessageHeaderType MessageHeader { get; set; }

        [XmlElement("LoginRequest", typeof(LoginRequestType))]
        [XmlElement("PaymentRequest", typeof(PaymentRequestType))]
        [XmlElement("ReversalRequest", typeof(ReversalRequestType))]
        [XmlElement("ReconciliationRequest", typeof(ReconciliationRequestType))]
        [XmlElement("AbortRequest", typeof(AbortRequestType))]
        [XmlElement("AdminRequest", typeof(AdminRequestType))]
        [XmlElement("EventNotification", typeof(EventNotificationType))]
        [XmlElement("PrintRequest", typeof(PrintRequestType))]
        public object Item { get; set; }

        public ContentInformationType SecurityTrailer { get; set; }
    }
}

/*
 * Declares the message kinds, the envelope contract that ObservableExtensions filters on, and a
 * RawXmlString property added to the partial MessageEnvelope class.
 */
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    public enum EpasMessageType
    {
        Request,
        Response,
        /// <summary>
        /// ObservableExtensions compares this name, as a string, with the MessageType in the
        /// header.
        /// </summary>
        Notification,
        Error
    }

    public interface IEpasMessageEnvelope
    {
        EpasMessageHeader MessageHeader { get; set; }
        object Item { get; set; }
        ItemChoiceType ItemElementName { get; set; }
        string RawXmlString { get; set; }
    }

    public partial class MessageEnvelope : IEpasMessageEnvelope
    {
        public string RawXmlString { get; set; }
    }
}

/*
 * Describes a message as a header, an untyped body object and a content-information security
 * trailer.
 */
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas
{
    public interface IEpasMessageEnvelope
    {
        public MessageHeaderType MessageHeader { get; set; }

        public object Item { get; set; }

        public ContentInformationType SecurityTrailer { get; set; }
    }
}

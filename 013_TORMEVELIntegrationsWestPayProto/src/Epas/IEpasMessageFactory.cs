/*
 * Builds message envelopes, either from a typed request or from an explicit header paired with any
 * body object.
 */
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas
{
    public interface IEpasMessageFactory
    {
        IEpasMessageEnvelope CreateFromRequest<T>(EpasRequest<T> request);
        
        IEpasMessageEnvelope Create(EpasMessageHeader header, object body);
    }
}

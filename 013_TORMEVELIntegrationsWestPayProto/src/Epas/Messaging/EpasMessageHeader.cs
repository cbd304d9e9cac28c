/*
 * Abstract description of a message's type, class and category, which the factory copies into
 * envelope headers as text.
 */
namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    public abstract class EpasMessageHeader
    {
        public abstract EpasMessageType Type { get; }

        public abstract EpasMessageClass Class { get; }

        public abstract EpasMessageCategory Category { get; }
    }
}

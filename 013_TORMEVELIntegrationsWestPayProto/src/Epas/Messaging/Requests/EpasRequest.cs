namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests
{
    /// <summary>
    /// A service request from the sale system to the terminal; each request names its category
    /// and builds its body.
    /// </summary>
    public abstract class EpasRequest<T> : EpasMessageHeader
    {
        public override EpasMessageType Type => EpasMessageType.Request;

        public override EpasMessageClass Class => EpasMessageClass.Service;

        public abstract T Body { get; }
    }
}

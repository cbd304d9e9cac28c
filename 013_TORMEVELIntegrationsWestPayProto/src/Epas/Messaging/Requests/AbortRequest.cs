/*
 * Builds the body of an abort, which identifies the aborted message by its service id and the name
 * of its category.
 */
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests
{
    /// <summary>
    /// Aborts the request sent under serviceId, of the given category.
    /// </summary>
    public class AbortRequest : EpasRequest<AbortRequestType>
    {
        public override EpasMessageCategory Category => EpasMessageCategory.Abort;

        public override AbortRequestType Body { get; }

        public AbortRequest(string serviceId, EpasMessageCategory category, string reason)
        {
            // category.ToString() sends the enum member's name, so Admin goes out as "Admin". The
            // reason goes out as given.
            Body = new AbortRequestType
            {
                MessageReference = new MessageReferenceType
                {
                    ServiceID = serviceId,
                    MessageCategory = category.ToString()
                },
                AbortReason = reason
            };
        }
    }
}

/*
 * Rx operators over a stream of envelopes: one keeps the messages for a given service ID together
 * with all notifications, and the other picks out message bodies of a given type.
 */
using System;
using System.Reactive.Linq;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// Filters a stream of EpasMessage based on CorrelationID and Notification
        /// </summary>
        /// <param name="source"></param>
        /// <param name="correlationId"></param>
        /// <returns></returns>
        public static IObservable<IEpasMessageEnvelope> WithCorrelationId(this IObservable<IEpasMessageEnvelope> source, string correlationId)
        {
            var notificationMessages =
                source
                    .Where(ev =>
                        ev?.MessageHeader?.MessageType == EpasMessageType.Notification.ToString());

            // Null envelopes or headers fail both filters, while notifications pass whatever their
            // ServiceID is.
            return source
                .Where(msg => msg?.MessageHeader?.ServiceID == correlationId)
                .Merge(notificationMessages);
        }

        public static IObservable<TResult> WithBodyOfType<TResult>(this IObservable<IEpasMessageEnvelope> source)
        {
            // OfType drops null bodies and bodies of other types.
            return source.Select(msg => msg?.Item).OfType<TResult>();
        }
    }
}

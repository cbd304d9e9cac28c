/*
 * Marks the purchase as finished and starts the purchase-ended callbacks.
 */
using log4net;
using System.Threading.Tasks;

namespace TORMEVEL.KioskGuiConnector
{
    internal class PurchaseStoppedMessageHandler : MessageHandler<TORMEVEL.Contracts.Service.Messages.PurchaseStoppedMessage>
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(PurchaseStoppedMessageHandler));

        public override Task Handle(Contracts.Service.Messages.PurchaseStoppedMessage message, KioskAppSocket socket)
        {
            Log.Debug("Setting isPurchaseOngoing to false.");
            socket.SetPurchaseIsOngoing(false);
            // The flag is cleared first, so anything the callbacks read sees no ongoing purchase.
            // The callbacks run without being awaited, and the handler returns at once.
            socket.CallPurchaseHasEndedEvent();
            return Task.FromResult(true);
        }
    }
}

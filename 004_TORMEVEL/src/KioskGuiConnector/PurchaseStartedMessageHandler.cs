/*
 * Marks a purchase as ongoing when the kiosk app reports that one has started.
 */
using System.Threading.Tasks;
using log4net;

namespace TORMEVEL.KioskGuiConnector
{
    internal class PurchaseStartedMessageHandler: MessageHandler<TORMEVEL.Contracts.Service.Messages.PurchaseStartedMessage>
    {
        static ILog Log = LogManager.GetLogger(typeof(PurchaseStartedMessageHandler));

        public override Task Handle(Contracts.Service.Messages.PurchaseStartedMessage message, KioskAppSocket socket)
        {
            Log.Debug("Setting isPurchaseOngoing to true.");
            // While this flag is set, TormevelMaintenance holds back a kiosk close until the
            // purchase-ended callbacks run.
            socket.SetPurchaseIsOngoing(true);
            return Task.FromResult(true);
        }
    }
}

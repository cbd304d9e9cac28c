/*
 * Passes screenshot bytes returned by the kiosk app on to ScreenshotObservable, for its
 * subscribers.
 */
using System.Threading.Tasks;

namespace TORMEVEL.KioskGuiConnector
{
    internal class ScreenshotMessageHandler : MessageHandler<TORMEVEL.Contracts.Service.Messages.ReturnScreenshotMessage>
    {
        public override Task Handle(global::TORMEVEL.Contracts.Service.Messages.ReturnScreenshotMessage message, KioskAppSocket socket)
        {
            Contracts.ScreenshotObservable.OnNextScreenshot(message.ImageBytes);
            return Task.FromResult(true);
        }
    }
}

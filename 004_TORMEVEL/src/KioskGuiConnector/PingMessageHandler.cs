/*
 * Replies to each PingMessage from the kiosk app with a PongMessage on the same socket.
 */
using TORMEVEL.Contracts.Service.Messages;
using System.Threading.Tasks;

namespace TORMEVEL.KioskGuiConnector
{
    internal class PingMessageHandler : MessageHandler<TORMEVEL.Contracts.Service.Messages.PingMessage>
    {
        public override async Task Handle(PingMessage message, KioskAppSocket socket)
        {
            await socket.SendObjectAsync(new PongMessage());
        }
    }
}

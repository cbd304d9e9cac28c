/*
 * Declares handlers for kiosk socket messages; a typed handler must also implement the raw-string
 * Handle.
 */
using System.Threading.Tasks;

namespace TORMEVEL.KioskGuiConnector
{
    interface IKioskMessageHandler
    {
        Task Handle(string message, KioskAppSocket kioskAppSocket);
    }

    interface IMessageHandler<T> : IKioskMessageHandler
    {
        Task Handle(T message, KioskAppSocket socket);
    }
}

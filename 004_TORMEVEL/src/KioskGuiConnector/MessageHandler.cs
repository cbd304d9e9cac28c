/*
 * Base class for handlers: the untyped overload used by KioskAppSocket deserializes the JSON into
 * T and calls the typed Handle.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TORMEVEL.KioskGuiConnector
{
    internal abstract class MessageHandler<T> : IMessageHandler<T>,IKioskMessageHandler
    {
        public abstract Task Handle(T message, KioskAppSocket socket);

        public Task Handle(string message, KioskAppSocket socket)
        {
            return Handle(JsonConvert.DeserializeObject<T>(message), socket);
        }
    }
}

/*
 * Holds the connected JsBridge sockets behind a lock and sends one message to each of them in
 * turn.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TORMEVEL.JsBridgeConnector
{
    public class JsBridgeSocketConnector
    {
        List<JsBridgeSocket> _sockets = new List<JsBridgeSocket>();

        public void AddSocket(JsBridgeSocket socket)
        {
            lock (_sockets)
            {
                _sockets.Add(socket);
            }
        }

        public void RemoveSocket(JsBridgeSocket socket)
        {
            lock (_sockets)
            {
                _sockets.Remove(socket);
            }
        }

        public async Task SendAsync(object message)
        {
            JsBridgeSocket[] sockets;
            lock (_sockets)
            {
                // Takes a snapshot under the lock, so sends run outside it and concurrent
                // AddSocket or RemoveSocket calls cannot disturb the loop.
                sockets = _sockets.ToArray();
            }
            foreach (var socket in sockets)
            {
                // Send failures are swallowed, so a broken socket does not stop delivery to the
                // sockets after it.
                try
                {
                    await socket.SendObjectAsync(message);
                }
                catch
                {
                }
            }
        }
    }
}

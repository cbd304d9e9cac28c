/*
 * Broadcasts messages to every registered TransactionSocket: Send serializes the message once to
 * JSON and writes that text to each socket. The socket list is guarded by locking the list itself,
 * so AddSocket, RemoveSocket and Send can run from different threads.
 */
using log4net;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TORMEVEL.TransactionConnector
{
    public class TransactionSocketConnector
    {
        public void AddSocket(TransactionSocket socket)
        {
            lock (_sockets)
            {
                // Duplicates are not rejected: a socket added twice receives each message twice,
                // and RemoveSocket drops only one copy.
                _sockets.Add(socket);
            }
        }

        public void RemoveSocket(TransactionSocket socket)
        {
            lock (_sockets)
            {
                _sockets.Remove(socket);
            }
        }

        public void Send(object message)
        {
            var jsonMessage = JsonConvert.SerializeObject(message);
            Log.Debug($"Sending message over transaction socket to listeners: {jsonMessage}");
            // The list is copied under a lock, so adding or removing a socket during Send
            // does not affect the loop.
            TransactionSocket[] sockets;
            lock (_sockets)
            {
                sockets = _sockets.ToArray();
            }
            foreach (var socket in sockets)
            {
                try
                {
                    socket.Send(jsonMessage);
                }
                catch
                {
                    // A failing socket does not stop delivery to the rest; the exception itself is
                    // not logged.
                    Log.Error("Failed sending message to a transaction socket");
                }
            }
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(TransactionSocketConnector));

        private List<TransactionSocket> _sockets = new List<TransactionSocket>();
    }
}

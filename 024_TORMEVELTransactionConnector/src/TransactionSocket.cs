/*
 * A websocket-sharp session endpoint that only pushes text to clients. Incoming messages are
 * ignored, and each close is logged, handled by the base class, then announced through the Close
 * event.
 */
using log4net;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace TORMEVEL.TransactionConnector
{
    public class TransactionSocket : WebSocketBehavior
    {

        public void Send(string message)
        {
            base.Send(message);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            TormevelLogger.Debug($"Closing socket. Code: {e.Code}, WasClean: {e.WasClean}, Reason: {e.Reason}");

            base.OnClose(e);

            // Raised only after base.OnClose has returned, with the socket itself as sender.
            Close?.Invoke(this, System.EventArgs.Empty);
        }

        public event System.EventHandler Close;

        protected override void OnMessage(MessageEventArgs e) { }

        private static readonly ILog TormevelLogger = LogManager.GetLogger(typeof(TransactionSocket));
    }
}

/*
 * Handles one JsBridge WebSocket connection on the server side. The constructor starts a
 * background loop that sends a HeartBeatMessage about every 1.5 seconds until OnClose cancels its
 * token. SendObjectAsync turns any object into JSON and wraps websocket-sharp's callback-based
 * SendAsync in a Task. OnClose raises the Close event so subscribers can react to the disconnect.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace TORMEVEL.JsBridgeConnector
{
    public class JsBridgeSocket : WebSocketBehavior
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JsBridgeSocket));

        public event EventHandler Close;

        private CancellationTokenSource _cancellationTokenSource;
        
        public JsBridgeSocket()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            // The loop checks the token only at the top of each pass. When a send throws, the
            // delay is skipped, so the next heartbeat is tried at once.
            Task.Factory.StartNew(async () =>
            {
                while (true)
                {
                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }
                    try
                    {
                        await SendObjectAsync(new HeartBeatMessage());
                        await Task.Delay(1500);
                    }
                    catch(Exception ex)
                    {
                        Log.Debug("Failed sending heartbeat message: ", ex);
                    }
                }
            });
        }

        public Task SendObjectAsync(object obj)
        {
            var tcs = new TaskCompletionSource<bool>();

            var messageString = Newtonsoft.Json.JsonConvert.SerializeObject(obj);

            // Blocks the calling thread for about 3 ms before every send, heartbeats included.
            Task.Delay(3).Wait();
            // Heartbeats are left out of the debug log, which would otherwise get an entry every
            // 1.5 seconds.
            if (!(obj is HeartBeatMessage))
            {
                Log.Debug("Sending message: " + messageString);
            }

            try
            {
                // The returned task completes with websocket-sharp's completion flag. Only
                // exceptions thrown synchronously by SendAsync fault it.
                SendAsync(messageString, result => { tcs.SetResult(result); });
            }
            catch (Exception ex)
            {
                Log.Error($"Failed sending object to JsBridge. Object wished to send was: {messageString}", ex);
                tcs.SetException(ex);
            }
            return tcs.Task;
        }

        protected override void OnClose(CloseEventArgs e)
        {
            // Close code 4000 is logged at Info as a reconnect. Any other code is logged at Debug
            // with its details.
            if (e.Code == 4000)
            {
                Log.Info($"Closing JsBridgeSocket due to reconnect");
            }
            else
            {
                Log.Debug($"Closing socket. Code: {e.Code}, WasClean: {e.WasClean}," +
                          $" Reason: {e.Reason}");
            }
            base.OnClose(e);

            Close?.Invoke(this, EventArgs.Empty);

            // Stops the heartbeat loop at its next check. Subscribers to Close have already been
            // notified.
            _cancellationTokenSource.Cancel();
        }

        protected override void OnOpen()
        {
            Log.Debug("Socket opened");
            base.OnOpen();
        }

        protected override void OnError(ErrorEventArgs e)
        {
            base.OnError(e);
        }
    }
}

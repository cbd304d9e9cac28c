/*
 * Handles one kiosk GUI WebSocket connection. The static constructor scans this assembly for
 * concrete IKioskMessageHandler types, creates one instance of each and keys it by the message
 * type in its generic interface. This table is shared by every connection. Each incoming text
 * message is read as KioskMessageBase to get MessageTypeName, matched to a handler key, and then
 * passed to that handler as the raw JSON, which the handler deserializes into its own type. The
 * purchase methods forward to the GuiConnector attached by GuiConnector.AddSocket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using TORMEVEL.Contracts.Service.Messages;
using log4net;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace TORMEVEL.KioskGuiConnector
{
    internal class KioskAppSocket : WebSocketBehavior
    {
        private static readonly ILog Log;
        /// <summary>
        /// Static, so every connection uses the same handler instances.
        /// </summary>
        private static readonly Dictionary<Type, IKioskMessageHandler> _messageHandlers;
        static KioskAppSocket()
        {
            Log = LogManager.GetLogger(typeof(KioskAppSocket));
            _messageHandlers = new Dictionary<Type, IKioskMessageHandler>();
            Log.Debug("Starting loading kiosk app socket message handlers");
            try
            {
                // These will be needed for the app to communicate with the service.
                var allMessageHandlerTypes = Assembly.GetExecutingAssembly().GetTypes().Where(t =>
                    t.GetInterfaces().Contains(typeof(IKioskMessageHandler)) && !t.IsInterface && !t.IsAbstract);

                foreach (var t in allMessageHandlerTypes)
                {
                    // Each handler type needs a public parameterless constructor. Without one, the
                    // exception is not caught here and surfaces as a TypeInitializationException.
                    var handler = (IKioskMessageHandler)Activator.CreateInstance(t);

                    // The handler instance should implement IMessageHandler<TKioskMessage>, where TKioskMessage
                    // represents a Message. The following should find this message type.
                    if (handler.GetType().GetInterfaces().Any(x => x.GetGenericArguments().Any()))
                    {
                        var messageType = handler.GetType().GetInterfaces().First(x => x.GetGenericArguments().Any()).GetGenericArguments().First();
                        // Dictionary.Add throws on a duplicate key, so two handlers for the same
                        // message type stop the static constructor.
                        _messageHandlers.Add(messageType, handler);
                        Log.Debug($"Loading handler '{t.FullName}' for message type '{messageType.FullName}'");
                    }
                }
                Log.Debug("Finished loading kiosk app socket message handlers");
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Lists every loader exception in the message, since the
                // ReflectionTypeLoadException's own message gives no details.
                throw new ApplicationException(
                    "Failed using reflection to load message types for the kiosk app socket. Details: " +
                    string.Join(Environment.NewLine, ex.LoaderExceptions.Select(e => e.ToString())), ex);
            }
        }

        protected override async void OnMessage(MessageEventArgs e)
        {
            // Ping frames skip logging and dispatch but are still passed to the base class.
            if (!e.IsPing)
            {
                // For example, a 12,000-character image payload is logged as its first 100
                // characters only.
                if (e.Data.Length < 500) // No need to log everything for large images etc.
                {
                    Log.Debug("Received message: " + e.Data);
                }
                else
                {
                    Log.Debug("Recieved very long message. " + e.Data.Substring(0, 100));
                }
                try
                {
                    // OnMessage is async void, so this catch is what stops handler failures from
                    // escaping the socket's event.
                    await HandleMessage(e.Data);
                }
                catch (Exception ex)
                {
                    Log.Error($"Failed handling message in KioskAppSocket", ex);
                }
            }
            base.OnMessage(e);
        }

        private async Task HandleMessage(string messageString)
        {
            // Dispatch matches MessageTypeName against Type.ToString(), which is the full type
            // name, e.g. "TORMEVEL.Contracts.Service.Messages.PingMessage". A JSON null input
            // yields a null kioskMessage and throws here.
            var kioskMessage = JsonConvert.DeserializeObject<KioskMessageBase>(messageString);
            // Messages with an unknown type name are logged and dropped, and no reply is sent.
            if (!_messageHandlers.Any(x => x.Key.ToString() == kioskMessage.MessageTypeName))
            {
                Log.Error($"Could not determine message type for message '{messageString}'");
                return;
            }

            // The raw string is passed on, not the parsed base message, so the handler can read
            // fields that KioskMessageBase lacks.
            await _messageHandlers.Single(x => x.Key.ToString() == kioskMessage.MessageTypeName).Value.Handle(messageString, this);
        }

        /// <summary>
        /// Works like JsBridgeSocket.SendObjectAsync, except that every message is logged.
        /// </summary>
        public Task SendObjectAsync(object obj)
        {
            var tcs = new TaskCompletionSource<bool>();
            var messageString = JsonConvert.SerializeObject(obj);
            Log.Debug($"Sending object to KioskApp. The object to be sent is: {messageString}");

            try
            {
                SendAsync(messageString, result => { tcs.SetResult(result); });
            }
            catch (Exception ex)
            {
                Log.Error($"Failed sending object to KioskApp. Object wished to send was: {messageString}");
                tcs.SetException(ex);
            }
            return tcs.Task;
        }

        public event EventHandler Close;

        protected override void OnClose(CloseEventArgs e)
        {
            Log.Debug($"Closing socket. Code: {e.Code}, WasClean: {e.WasClean}," +
                    $" Reason: {e.Reason}");
            base.OnClose(e);
            // Raised after the base close handling has run.
            Close?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnError(ErrorEventArgs e)
        {
            Log.Error($"Socket error. Message: { e.Message}", e.Exception);
            base.OnError(e);
        }

        protected override void OnOpen()
        {
            Log.Debug("Socket opened");
            base.OnOpen();
        }

        /// <summary>
        /// Does nothing until a GuiConnector has been attached.
        /// </summary>
        public void SetPurchaseIsOngoing(bool isItHappening)
        {
            if (GuiConnector != null) GuiConnector.PurchaseIsOngoing = isItHappening;
        }

        public void CallPurchaseHasEndedEvent()
        {
            // Not awaited: PurchaseHasEndedEventAsync is async void and runs its callbacks without
            // blocking this handler.
            GuiConnector?.PurchaseHasEndedEventAsync();
        }

        /// <summary>
        /// Set by GuiConnector.AddSocket when it is null.
        /// </summary>
        public GuiConnector GuiConnector { get; set; }
    }
}

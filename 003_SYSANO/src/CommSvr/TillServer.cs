using System;
using System.Net;
using SYSANO;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace CommSvr
{
    /// <summary>
    /// The till-facing WebSocket server (path "/"). Each text message from a till is one JSON
    /// request; replies and terminal events go to every connected till as JSON text messages.
    /// </summary>
    public class TillServer : WebSocketBehavior
    {
        private static WebSocketServer server;
        private static WindowsEventLog WinLog = new WindowsEventLog();

        public static void Start(string ip, int port)
        {
            WebSocketServer starting = new WebSocketServer(IPAddress.Parse(ip), port);
            // No permessage-deflate: the library's compressed frames after the first don't decode in
            // every client.
            starting.AddWebSocketService<TillServer>("/", session => session.IgnoreExtensions = true);
            starting.Start();
            server = starting;
        }

        public static void Stop()
        {
            if (server != null)
            {
                server.Stop();
                server = null;
            }
        }

        /// <summary>
        /// False when the server is not running; with no till connected the message goes nowhere.
        /// </summary>
        public static bool Send(string message)
        {
            WebSocketServer current = server;
            if (current == null || !current.IsListening)
            {
                return false;
            }
            current.WebSocketServices.Broadcast(message);
            return true;
        }

        /// <summary>
        /// A request that is not a JSON object is answered with -0001; every other request goes to
        /// the dispatcher, which answers it.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            if (!e.IsText)
            {
                return;
            }
            WinLog.WriteInfo("Get request from till: " + e.Data);
            inJson inPar;
            try
            {
                inPar = CTISFunctions.ParseRequest(e.Data);
            }
            catch (Exception ex)
            {
                ServiceResponse.SendResult(null, null, null, null, "-0001", "Request is not a JSON object: " + ex.Message);
                return;
            }
            CTISFunctions.Dispatch(inPar);
        }
    }
}

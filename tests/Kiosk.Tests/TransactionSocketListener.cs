using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using TORMEVEL.TransactionConnector;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Kiosk.Tests
{
    /// <summary>
    /// The kiosk GUI on /transaction: a TransactionSocketConnector joined to a server as Program.Start joins it,
    /// and one client socket that keeps the names of the events and errors sent to it.
    /// </summary>
    public sealed class TransactionSocketListener : IDisposable
    {
        private readonly int _port = TormevelService.FreePort();
        private readonly HttpServer _server;
        private readonly WebSocket _client;
        private readonly BlockingCollection<string> _messages = new BlockingCollection<string>();

        public TransactionSocketConnector Connector { get; } = new TransactionSocketConnector();

        public TransactionSocketListener()
        {
            _server = new HttpServer(IPAddress.Loopback, _port);
            _server.AddWebSocketService<TransactionSocket>("/transaction", () =>
            {
                var socket = new TransactionSocket();
                Connector.AddSocket(socket);
                socket.Close += (_, __) => { Connector.RemoveSocket(socket); };
                return socket;
            });
            _server.Start();
            _client = Connect(_messages);
            SpinWait.SpinUntil(() => _server.WebSocketServices["/transaction"].Sessions.Count == 1, 30000);
        }

        /// <summary>Another client socket on /transaction, adding the messages sent to it to received.</summary>
        public WebSocket Connect(BlockingCollection<string> received)
        {
            var client = new WebSocket($"ws://127.0.0.1:{_port}/transaction");
            client.OnMessage += (_, e) => received.Add(e.Data);
            client.Connect();
            return client;
        }

        /// <summary>The names received until none came for a while (the first may take longer on a busy machine).</summary>
        public List<string> Names(int quietMs = 300)
        {
            var names = new List<string>();
            while (_messages.TryTake(out var message, names.Count == 0 ? 5000 : quietMs))
                names.Add((string)JObject.Parse(message)["Name"]);
            return names;
        }

        public void Dispose()
        {
            _client.Close();
            _server.Stop();
        }
    }
}

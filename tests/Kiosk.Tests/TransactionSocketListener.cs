using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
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
        private readonly HttpServer _server;
        private readonly WebSocket _client;
        private readonly BlockingCollection<string> _names = new BlockingCollection<string>();

        public TransactionSocketConnector Connector { get; } = new TransactionSocketConnector();

        public TransactionSocketListener()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _server = new HttpServer(IPAddress.Loopback, port);
            _server.AddWebSocketService<TransactionSocket>("/transaction", () =>
            {
                var socket = new TransactionSocket();
                Connector.AddSocket(socket);
                return socket;
            });
            _server.Start();
            _client = new WebSocket($"ws://127.0.0.1:{port}/transaction");
            _client.OnMessage += (_, e) => _names.Add((string)JObject.Parse(e.Data)["Name"]);
            _client.Connect();
            SpinWait.SpinUntil(() => _server.WebSocketServices["/transaction"].Sessions.Count == 1, 30000);
        }

        /// <summary>The names received until none came for a while (the first may take longer on a busy machine).</summary>
        public List<string> Names(int quietMs = 300)
        {
            var names = new List<string>();
            while (_names.TryTake(out var name, names.Count == 0 ? 5000 : quietMs))
                names.Add(name);
            return names;
        }

        public void Dispose()
        {
            _client.Close();
            _server.Stop();
        }
    }
}

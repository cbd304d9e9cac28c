using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TORMEVEL.TransactionConnector;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace Kiosk.Tests
{
    public class TransactionConnectorTests : IDisposable
    {
        private readonly TransactionSocketConnector _connector = new TransactionSocketConnector();
        private readonly HttpServer _server;
        private readonly int _port;

        public TransactionConnectorTests()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            _port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _server = new HttpServer(IPAddress.Loopback, _port);
            // Joined as Program.Start joins /transaction.
            _server.AddWebSocketService<TransactionSocket>("/transaction", () =>
            {
                var socket = new TransactionSocket();
                _connector.AddSocket(socket);
                socket.Close += (_, __) => { _connector.RemoveSocket(socket); };
                return socket;
            });
            _server.Start();
        }

        public void Dispose() => _server.Stop();

        private WebSocket Connect(BlockingCollection<string> received)
        {
            var client = new WebSocket($"ws://127.0.0.1:{_port}/transaction");
            client.OnMessage += (_, e) => received.Add(e.Data);
            client.Connect();
            return client;
        }

        private static string Next(BlockingCollection<string> received)
        {
            Assert.True(received.TryTake(out var message, 5000), "no message came over /transaction");
            return message;
        }

        [Fact]
        public void Send_BroadcastsTheEventJsonToEveryTransactionSocket()
        {
            var first = new BlockingCollection<string>();
            var second = new BlockingCollection<string>();
            using (Connect(first))
            using (Connect(second))
            {
                Thread.Sleep(200);
                _connector.Send(TransactionEventFactory.CreatePaymentMethodSelectedEvent("ChipDNA", "Detailed", "contract"));
                _connector.Send(TransactionErrorFactory.CreateOrderPlacementFailedPaymentAnnulFailedError());

                const string selected = "{\"Type\":\"event\",\"Name\":\"PaymentMethodSelected\",\"PaymentMethodInfo\":{\"Id\":\"ChipDNA\",\"Type\":\"Detailed\",\"EventContract\":\"contract\"}}";
                Assert.Equal(selected, Next(first));
                Assert.Equal(selected, Next(second));
                Assert.Equal("{\"Type\":\"error\",\"Name\":\"OrderPlacementFailedPaymentAnnulFailed\"}", Next(first));
            }
        }

        [Fact]
        public void Send_AfterOneListenerClosed_StillReachesTheOthers()
        {
            var gone = new BlockingCollection<string>();
            var staying = new BlockingCollection<string>();
            using (var client = Connect(staying))
            {
                Connect(gone).Close();
                Thread.Sleep(200);
                _connector.Send(TransactionEventFactory.CreateOrderPlacementCompletedEvent("42"));

                Assert.Equal("{\"Type\":\"event\",\"Name\":\"OrderPlacementCompleted\",\"CheckNumber\":\"42\"}", Next(staying));
                Assert.Empty(gone);
            }
        }

        [Fact]
        public void Abort_CancelsOnlyBeforeThePointOfNoReturn()
        {
            using (var beforePoint = new TransactionCancellationToken())
            using (var afterPoint = new TransactionCancellationToken())
            {
                Assert.True(beforePoint.Abort());
                Assert.True(beforePoint.Token.IsCancellationRequested);

                afterPoint.PointOfNoReturnHasPassed();
                Assert.False(afterPoint.Abort());
                Assert.False(afterPoint.Token.IsCancellationRequested);
            }
        }
    }
}

/*
 * Checks the socket side of the transaction connector through TransactionSocketListener, which
 * joins a TransactionSocketConnector to a local /transaction server. Each test opens extra client
 * sockets, sends events or errors through the shared Connector, and compares the exact JSON each
 * socket receives. The last test checks that TransactionCancellationToken.Abort stops cancelling
 * once the point of no return is marked. xUnit builds a new instance for each test, so each test
 * gets its own listener and port, and Dispose stops it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using TORMEVEL.TransactionConnector;
using Xunit;

namespace Kiosk.Tests
{
    public class TransactionConnectorTests : IDisposable
    {
        private readonly TransactionSocketListener _listener = new TransactionSocketListener();

        public void Dispose() => _listener.Dispose();

        /// <summary>
        /// Waits up to 5 seconds for the next message, so a broadcast that never arrives fails with
        /// this message instead of blocking the test forever.
        /// </summary>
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
            using (_listener.Connect(first))
            using (_listener.Connect(second))
            {
                // Pauses so the server can create both new sessions and add them to the connector
                // before the first Send.
                Thread.Sleep(200);
                _listener.Connector.Send(TransactionEventFactory.CreatePaymentMethodSelectedEvent("ChipDNA", "Detailed", "contract"));
                _listener.Connector.Send(TransactionErrorFactory.CreateOrderPlacementFailedPaymentAnnulFailedError());

                // The string is compared exactly: Type comes first, then Name, then the event's
                // own fields, so property order and casing both matter.
                const string selected = "{\"Type\":\"event\",\"Name\":\"PaymentMethodSelected\",\"PaymentMethodInfo\":{\"Id\":\"ChipDNA\",\"Type\":\"Detailed\",\"EventContract\":\"contract\"}}";
                Assert.Equal(selected, Next(first));
                Assert.Equal(selected, Next(second));
                // This is taken after the selected event, so it also relies on the first socket
                // receiving the two sends in the order they were made.
                Assert.Equal("{\"Type\":\"error\",\"Name\":\"OrderPlacementFailedPaymentAnnulFailed\"}", Next(first));
            }
        }

        [Fact]
        public void Send_AfterOneListenerClosed_StillReachesTheOthers()
        {
            var gone = new BlockingCollection<string>();
            var staying = new BlockingCollection<string>();
            using (var client = _listener.Connect(staying))
            {
                // Opens a socket and closes it at once. The server's Close handler removes it from
                // the connector, and the Send below must still reach the remaining socket.
                _listener.Connect(gone).Close();
                Thread.Sleep(200);
                _listener.Connector.Send(TransactionEventFactory.CreateOrderPlacementCompletedEvent("42"));

                Assert.Equal("{\"Type\":\"event\",\"Name\":\"OrderPlacementCompleted\",\"CheckNumber\":\"42\"}", Next(staying));
                // The closed socket's collection stays empty because nothing was sent before it
                // closed.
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

                // Once this is marked, Abort returns false and leaves the token uncancelled,
                // unlike the token above.
                afterPoint.PointOfNoReturnHasPassed();
                Assert.False(afterPoint.Abort());
                Assert.False(afterPoint.Token.IsCancellationRequested);
            }
        }
    }
}

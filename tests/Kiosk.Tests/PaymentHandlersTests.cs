/*
 * Exercises two card payment handlers through reserve, confirm and void: one that talks over a
 * socket to a payment server started for each test instance, and a fake one whose behaviour comes
 * from appSettings. Each test instance owns the server on a port it picks itself, a transaction
 * socket listener whose connector collects the handlers' GUI events, and one cancellation token
 * shared by every handler the instance builds. Because the token is shared, aborting it affects
 * each handler created afterwards. ServerState asks the server directly by reference to check what
 * a handler left there, and WithAppSetting runs a step in a fresh app domain so a config setting
 * can differ per run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TORMEVEL;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.PaymentHandlers.ChipDNA;
using TORMEVEL.TransactionConnector;
using Xunit;
using Zaltavex.ChipDna;

namespace Kiosk.Tests
{
    public class PaymentHandlersTests : IDisposable
    {
        /// <summary>
        /// Created with port 0 and read back through Port, so the helpers always use whatever port
        /// the server reports after Start.
        /// </summary>
        private readonly ChipDnaServer.Server _server = new ChipDnaServer.Server(0);
        /// <summary>
        /// Receives the events the handlers publish through its Connector; Names() yields them in
        /// arrival order, which the decline test compares as a whole sequence.
        /// </summary>
        private readonly TransactionSocketListener _gui = new TransactionSocketListener();
        /// <summary>
        /// Passed to every handler that ChipDna and Fake build, so tests abort it only after the
        /// steps that must succeed.
        /// </summary>
        private readonly TransactionCancellationToken _token = new TransactionCancellationToken();

        public PaymentHandlersTests()
        {
            // xunit builds a new instance for each test, so starting here gives every test its own
            // server.
            _server.Start();
        }

        public void Dispose()
        {
            // Both are released per test, so no listener or server outlives the test that started
            // it.
            _gui.Dispose();
            _server.Dispose();
        }

        // As TransactionRequestHandler creates it for the pinpad "ChipDNA".
        private ChipDnaPaymentHandler ChipDna(string orderReference, int port = 0) => ChipDnaPaymentHandler.Create(orderReference,
            new ChipDnaClientConfiguration { TerminalId = "21345678", ServerAddress = "127.0.0.1", ServerPort = port == 0 ? _server.Port : port },
            _gui.Connector, _token);

        // For the pinpad "Fake" (or TORMEVEL.FakePayments), whose method has the event contract "Basic".
        private FakeChipDnaPaymentHandler Fake() => new FakeChipDnaPaymentHandler("order-9", _gui.Connector, _token, "Basic");

        /// <summary>
        /// Uses a separate client with the same terminal id, so the check sees the server's own
        /// record; the abort test expects null for a reference the handler never sent.
        /// </summary>
        private string ServerState(string reference)
        {
            using (var client = new ClientHelper("21345678", "127.0.0.1", _server.Port))
            {
                var parameters = new ParameterSet();
                parameters.Add("REFERENCE", reference);
                // The state comes out through the out parameter; GetValue's return value is not
                // checked.
                client.GetTransactionInformation(parameters).GetValue("TRANSACTION_STATE", out string state);
                return state;
            }
        }

        /// <summary>
        /// Runs a step in an app domain of its own whose config file holds this appSetting, as the program's config
        /// file would (Mono reads a config file once).
        /// </summary>
        internal static void WithAppSetting(string key, string value, CrossAppDomainDelegate step)
        {
            var file = Path.GetTempFileName();
            // Key and value go into the XML unescaped inside single quotes, so they must hold no
            // single quote, < or &.
            File.WriteAllText(file, $"<configuration><appSettings><add key='{key}' value='{value}'/></appSettings></configuration>");
            // The new domain shares the test's base directory but loads the temporary file as its
            // configuration, so code run in it reads this setting.
            var domain = AppDomain.CreateDomain(key, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            try
            {
                // An exception thrown by the step comes back out of DoCallBack to the caller,
                // which Fake_VoidsAReservation relies on.
                domain.DoCallBack(step);
            }
            finally
            {
                // Runs even when the step throws, so a failing run leaves no domain loaded and no
                // temporary file behind.
                AppDomain.Unload(domain);
                File.Delete(file);
            }
        }

        [Fact]
        public async Task ChipDna_VoidsTheReservedTransaction_WhichThenCannotBeConfirmed()
        {
            using (var handler = ChipDna("order-2"))
            {
                await handler.ReservePayment(new PaymentRequestData(20m));
                // The reference passed here is arbitrary, yet the server shows order-2 voided
                // below, so the handler voids the transaction it reserved itself.
                await handler.VoidPayment("ignored");

                Assert.Equal("Voided", ServerState("order-2"));
                // Unlike after a decline, the confirm is not refused by the handler: the message
                // carries the server's InvalidTransactionState.
                Assert.Contains("InvalidTransactionState", (await Assert.ThrowsAsync<Exception>(() => handler.ConfirmPayment())).Message);
            }
        }

        [Fact]
        public async Task ChipDna_DeclinedCard_FailsAfterTheCardIsRemoved_AndLeavesNothingToConfirm()
        {
            using (var handler = ChipDna("order-3"))
            {
                // The server declines amounts ending in 01.
                var declined = await Assert.ThrowsAsync<TransactionNotApprovedException>(() => handler.ReservePayment(new PaymentRequestData(12.01m)));

                Assert.Equal("DECLINED", declined.TransactionResult);
                Assert.Equal("DeclinedByIssuer", declined.TransactionError);
                // The exception is thrown only after CardRemovalCompleted, so the handler waits
                // out the removal before failing.
                Assert.Equal(new[] { "CardRequested", "CardInserted", "PinEntryStarted", "PaymentReservationStarted",
                    "CardRemovalRequested", "CardRemovalCompleted" }, _gui.Names());
                // After a decline the handler refuses both a confirm and a second reservation with
                // InvalidOperationException.
                await Assert.ThrowsAsync<InvalidOperationException>(() => handler.ConfirmPayment());
                await Assert.ThrowsAsync<InvalidOperationException>(() => handler.ReservePayment(new PaymentRequestData(12m)));
            }

            // The server declines amounts ending in 06 with no card presented: nothing is waited for.
            using (var handler = ChipDna("order-6"))
            {
                // Counted first because _gui still holds the events from the previous handler in
                // this test.
                var before = _gui.Names().Count;
                var reservation = handler.ReservePayment(new PaymentRequestData(12.06m));
                // WhenAny returns the reservation only if it ends within ten seconds, showing no
                // card removal is awaited.
                Assert.Same(reservation, await Task.WhenAny(reservation, Task.Delay(TimeSpan.FromSeconds(10))));
                Assert.Equal("CardNotPresented", (await Assert.ThrowsAsync<TransactionNotApprovedException>(() => reservation)).TransactionError);
                Assert.Equal(new[] { "CardRequested" }, _gui.Names().Skip(before));
            }
        }

        [Fact]
        public async Task ChipDna_RefusesABlankReference_AnAbortedTransaction_AndAnUnreachableServer()
        {
            // A reference of only whitespace is refused when the handler is created, and a zero
            // amount when the request data is built.
            Assert.Throws<ArgumentException>(() => ChipDna(" "));
            Assert.Throws<ArgumentException>(() => new PaymentRequestData(0m));

            // Nothing listens on a free port, so the connection fails; any exception type is
            // accepted.
            using (var handler = ChipDna("order-4", TormevelService.FreePort()))
                await Assert.ThrowsAnyAsync<Exception>(() => handler.ReservePayment(new PaymentRequestData(1m)));

            // The handler created next takes this already aborted token.
            Assert.True(_token.Abort());
            using (var handler = ChipDna("order-5"))
                await Assert.ThrowsAsync<OperationCanceledException>(() => handler.ReservePayment(new PaymentRequestData(1m)));
            // Null shows the cancelled reservation never reached the server.
            Assert.Null(ServerState("order-5"));
        }

        /// <summary>
        /// Static, with a null connector and its own token, because it runs in another app domain
        /// through a CrossAppDomainDelegate and can use none of this instance's fields.
        /// </summary>
        private static void ReserveThenVoid()
        {
            using (var handler = new FakeChipDnaPaymentHandler("order-9", null, new TransactionCancellationToken(), "Basic"))
            {
                // GetResult rethrows the task's own exception rather than an AggregateException,
                // so the InvalidOperationException from the void reaches the assertion unwrapped.
                var result = handler.ReservePayment(new PaymentRequestData(9.90m)).GetAwaiter().GetResult();
                handler.VoidPayment(result.TransactionReference).GetAwaiter().GetResult();
            }
        }

        [Fact]
        public void Fake_VoidsAReservation_UnlessFailVoidPaymentIsSet()
        {
            WithAppSetting("TORMEVEL.FakePayments.FailVoidPayment", "false", ReserveThenVoid);
            // With true the void throws, and the exception crosses back from the app domain.
            Assert.Throws<InvalidOperationException>(() => WithAppSetting("TORMEVEL.FakePayments.FailVoidPayment", "true", ReserveThenVoid));
        }

        [Fact]
        public async Task Fake_ConfirmsOnlyAReservation_ReservesOnce_AndHonoursAnAbort()
        {
            using (var handler = Fake())
            {
                await Assert.ThrowsAsync<InvalidOperationException>(() => handler.ConfirmPayment());
                await handler.ReservePayment(new PaymentRequestData(1m));
                // A second reservation on the same handler is refused even though the first
                // succeeded.
                await Assert.ThrowsAsync<InvalidOperationException>(() => handler.ReservePayment(new PaymentRequestData(1m)));
            }

            // The token is aborted after the first handler is disposed; the new fake handler
            // shares it and cancels its reservation.
            _token.Abort();
            using (var handler = Fake())
                await Assert.ThrowsAsync<OperationCanceledException>(() => handler.ReservePayment(new PaymentRequestData(1m)));
        }
    }
}

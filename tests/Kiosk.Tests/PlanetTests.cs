/*
 * Tests a payment handler and terminal monitor against local terminals that answer XML over HTTP,
 * each started on a free port with a list of behaviour modes. StartTerminal starts one, keeps it
 * so Dispose can stop it, and returns settings that point at it; Handler builds a payment handler
 * from those settings with the kiosk's currency and culture. Further tests read a response with an
 * empty number element and map card issuer names by regular expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using TORMEVEL;
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Monitors;
using TORMEVEL.Integrations.Planet;
using TORMEVEL.Integrations.Planet.ThreeCXml;
using TORMEVEL.Integrations.Planet.ThreeCXml.Messages;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.TransactionConnector;
using Xunit;
using Terminal = TORMEVEL.Contracts.Monitors.MonitorEvent.Terminal;

namespace Kiosk.Tests
{
    /// <summary>The Planet handler and monitor against the Planet terminal stand-in (3C XML over HTTP).</summary>
    /// <remarks>The monitor's stop flag is shared by the process, so these run apart from the running service's tests.</remarks>
    [Collection("TORMEVEL")]
    public class PlanetTests : IDisposable
    {
        /// <summary>
        /// Longer than 20 characters, so the transaction token, its last 20 characters, is a real
        /// tail of it.
        /// </summary>
        private const string OrderReference = "kiosk-1-20240101-000123456789";
        private readonly List<PlanetTerminal.Terminal> _terminals = new List<PlanetTerminal.Terminal>();
        /// <summary>
        /// SEK is the currency the receipt lines such as AMOUNT 12.5 SEK show.
        /// </summary>
        private readonly DesiredKioskSettings _kiosk = new DesiredKioskSettings { Currency = "SEK", CultureCode = "sv-SE" };

        /// <summary>
        /// Stops every terminal the test started, including ones left running by a failed
        /// assertion.
        /// </summary>
        public void Dispose() => _terminals.ForEach(t => t.Stop());

        private DesiredPlanetSettings StartTerminal(params string[] modes)
        {
            // Each terminal gets its own free port; with no modes it approves, while modes such as
            // decline or offline change its answers.
            var port = TormevelService.FreePort();
            var terminal = new PlanetTerminal.Terminal(port, modes);
            terminal.Start();
            _terminals.Add(terminal);
            // The mapping turns the issuer name visa into Visa, which the approved payment test
            // expects.
            return new DesiredPlanetSettings
            {
                TerminalLocalEndpoint = $"http://127.0.0.1:{port}/", TerminalId = "P400-1", RequesterLocationId = "kiosk-1",
                TerminalModel = "p400", CardIssuerMapping = new List<Mapping> { new Mapping("^visa$", "Visa") }
            };
        }

        /// <summary>
        /// Each handler gets a new token and a null connector, so no GUI events are collected here.
        /// </summary>
        private PlanetPaymentHandler Handler(DesiredPlanetSettings settings) =>
            new PlanetPaymentHandler(OrderReference, null, new TransactionCancellationToken(), "Basic", _kiosk, settings);

        [Fact]
        public async Task Pay_IsApproved_AndVoidReversesItOnce()
        {
            var settings = StartTerminal();
            var handler = Handler(settings);

            var result = await handler.ReservePayment(new PaymentRequestData(12.5m));

            Assert.Equal("************0119", result.MaskedCardNumber);
            Assert.Equal("Visa", result.CardIssuer);
            // The token is the last 20 characters of the order reference.
            Assert.Equal(OrderReference.Substring(OrderReference.Length - 20), result.TransactionToken);
            Assert.Contains("AMOUNT 12.5 SEK", result.TransactionReceipt);

            await handler.VoidPayment(result.TransactionToken, result.PaymentAuthDateTime, result.TotalAmount);
            // The same void a second time throws, so a transaction is reversed only once.
            await Assert.ThrowsAsync<Exception>(() => handler.VoidPayment(result.TransactionToken, result.PaymentAuthDateTime, result.TotalAmount));

            // A large amount goes out to the cent.
            Assert.Contains("AMOUNT 131072.01 SEK", (await Handler(settings).ReservePayment(new PaymentRequestData(131072.01m))).TransactionReceipt);
        }

        [Fact]
        public async Task Pay_Declined_IsNotApproved()
        {
            var failure = await Assert.ThrowsAsync<TransactionNotApprovedException>(() => Handler(StartTerminal("decline")).ReservePayment(new PaymentRequestData(12.5m)));

            Assert.Equal("Declined by card issuer", failure.TransactionResult);
            // The exception carries both the terminal's result text and its response code.
            Assert.Equal("R", failure.TransactionPaymentResult.ResponseCode);
        }

        [Fact]
        public void PaymentResponse_ReadsAnEmptyNumberElementAsNoValue()
        {
            // UTF-8 without a byte order mark.
            var response = new MessageSerializer(new UTF8Encoding(false)).Deserialize<EftSettlementEmvResponse>(
                "<Response Type=\"EftSettlementEmv\"><Amount>12.5</Amount><AmountUsed/></Response>");

            Assert.Equal(12.5f, response.Amount.Value);
            // An empty AmountUsed element reads as no value rather than zero or an error.
            Assert.False(response.AmountUsed.HasValue);
        }

        [Theory]
        [InlineData("p400", "online", false)]
        [InlineData("p400", "offline", true)]
        [InlineData("a35", "online", false)]
        [InlineData("a35", "offline", true)]
        public async Task Monitor_ReportsTheTerminalStatusOfItsModel(string model, string mode, bool offline)
        {
            var settings = StartTerminal(mode);
            // The model is changed after the terminal starts, so one terminal serves each model's
            // monitor; offline mode must be reported for both.
            settings.TerminalModel = model;
            var monitor = new PlanetTerminalMonitor(settings, _kiosk, "PaymentTerminal");
            await monitor.Start();

            // Takes the first Offline detail from any monitor event and fails if none arrives
            // within 20 seconds.
            var status = await monitor.Events.OfType<MonitorEvent>()
                .SelectMany(e => e.details.OfType<Terminal.Offline>()).FirstAsync().Timeout(TimeSpan.FromSeconds(20));

            Assert.Equal(offline, status.offline);
        }

        [Fact]
        public async Task Monitor_StartedAgainAfterAStop_ReportsAgain()
        {
            var settings = StartTerminal();
            // A 200 ms interval makes the first monitor poll within the 500 ms it runs.
            settings.TerminalMonitorInterval = 200;
            var first = new PlanetTerminalMonitor(settings, _kiosk, "PaymentTerminal");
            await first.Start();
            using (first.Events.Subscribe())
            {
                await Task.Delay(500);
                await first.Stop();
            }

            // A new monitor on the same settings must report even though the first was stopped.
            var second = new PlanetTerminalMonitor(settings, _kiosk, "PaymentTerminal");
            await second.Start();
            var status = await second.Events.OfType<MonitorEvent>()
                .SelectMany(e => e.details.OfType<Terminal.Offline>()).FirstAsync().Timeout(TimeSpan.FromSeconds(20));

            Assert.False(status.offline);
        }

        [Fact]
        public void CardIssuerMapper_TheFirstRuleThatChangesTheNameWins()
        {
            var mapper = new CardIssuerMapper(new List<RegexMapping>
            {
                new RegexMapping("^MasterCard$", "MasterCard"),
                new RegexMapping("^master.*", "MasterCard"),
                new RegexMapping("^mastercard debit$", "Debit"),
            });

            // MASTERCARD DEBIT fails the first rule because of its $, matches the second only as
            // the case is ignored, and becomes MasterCard; the third rule, also a match, is never
            // reached.
            Assert.Equal("MasterCard", mapper.Transform("MASTERCARD DEBIT"));
            // No rule matches VISA, so the name passes unchanged.
            Assert.Equal("VISA", mapper.Transform("VISA"));
            Assert.Null(mapper.Transform(null));
        }
    }
}

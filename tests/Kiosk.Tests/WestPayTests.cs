/*
 * Drives the WestPay payment handler, terminal and monitor directly, without the service, against
 * a terminal started on a free port. StartTerminal starts that terminal and returns settings
 * pointing at it. OpenTerminal builds a terminal client from settings, and Handler wires that
 * client into a WestPaymentHandler. Every started terminal and opened terminal is registered in
 * _cleanup and disposed in order after the test. The unreachable cases point the settings at a
 * free port that nothing listens on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TORMEVEL;
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Monitors;
using TORMEVEL.Integrations.WestPay;
using TORMEVEL.Integrations.WestPay.Protocols.Epas;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.TransactionConnector;
using Xunit;
using Terminal = TORMEVEL.Contracts.Monitors.MonitorEvent.Terminal;

namespace Kiosk.Tests
{
    /// <summary>The WestPay handler, terminal and monitor against the WestPay terminal stand-in (EPAS over TCP).</summary>
    public class WestPayTests : IDisposable
    {
        private readonly List<IDisposable> _cleanup = new List<IDisposable>();
        private readonly DesiredKioskSettings _kiosk = new DesiredKioskSettings { Currency = "SEK", CultureCode = "sv-SE" };

        public void Dispose() => _cleanup.ForEach(c => c.Dispose());

        private DesiredWestPaySettings StartTerminal(string mode = "approve")
        {
            // Port 0 lets the terminal take a free port, which is read back through terminal.Port.
            var terminal = new WestPayTerminal.Terminal(0, mode);
            terminal.Start();
            _cleanup.Add(new Cleanup(terminal.Stop));
            return new DesiredWestPaySettings { TerminalAddress = $"127.0.0.1:{terminal.Port}", Tid = "80000001", Ppl = "ppl", Spdh = "spdh" };
        }

        private WestPaymentTerminal OpenTerminal(DesiredWestPaySettings settings)
        {
            var configuration = new WestPaymentTerminalConfiguration
            {
                TerminalAddress = settings.TerminalAddress, Currency = "SEK", CultureCode = "sv", Tid = settings.Tid,
                Ppl = settings.Ppl, Spdh = settings.Spdh, CardIssuerMapper = new CardIssuerMapper(null)
            };
            // One message factory is shared by the client and the terminal built from it.
            var factory = new EpasMessageFactory(configuration.Tid, Environment.MachineName);
            var terminal = new WestPaymentTerminal(new WestTerminalClient(factory, configuration), factory, configuration);
            _cleanup.Add(new Cleanup(terminal.Close));
            return terminal;
        }

        /// <summary>
        /// Each call opens a new terminal connection, registered for cleanup.
        /// </summary>
        private WestPaymentHandler Handler(DesiredWestPaySettings settings) =>
            new WestPaymentHandler("kiosk-1-20240101-0001", null, new TransactionCancellationToken(), "Basic", _kiosk, settings, OpenTerminal(settings));

        [Fact]
        public async Task Pay_IsApprovedWithTheCardDataOfThePrintRequest_AndVoidReversesIt()
        {
            var handler = Handler(StartTerminal());

            // 12.5 appears on the terminal receipt as 'AMOUNT 12.50 SEK'.
            var result = await handler.ReservePayment(new PaymentRequestData(12.5m));

            Assert.Equal("476173******0119", result.MaskedCardNumber);
            Assert.Equal("VISA", result.CardIssuer);
            Assert.Equal("80000001", result.TerminalId);
            Assert.Equal("A0000000031010", result.Aid);
            Assert.Contains("AMOUNT 12.50 SEK", result.TransactionReceipt);
            Assert.Matches(@"^\d{14}$", result.PaymentAuthDateTime);

            // Voids with the token, the 14-digit auth date-time and the total from the
            // reservation.
            await handler.VoidPayment(result.TransactionToken, result.PaymentAuthDateTime, result.TotalAmount);
        }

        [Fact]
        public async Task Pay_AtATerminalThatCannotBeReached_IsNotApproved()
        {
            var handler = Handler(new DesiredWestPaySettings { TerminalAddress = $"127.0.0.1:{TormevelService.FreePort()}", Tid = "80000001" });

            // An unreachable terminal ends in TransactionNotApprovedException with the error
            // 'DeviceOut'.
            var refusal = await Assert.ThrowsAsync<TransactionNotApprovedException>(() => handler.ReservePayment(new PaymentRequestData(12.5m)));

            Assert.Equal("DeviceOut", refusal.TransactionError);
        }

        [Fact]
        public async Task Monitor_ReportsTheTerminalOnline_AndOfflineWhenItCannotBeReached()
        {
            Assert.False(await FirstOfflineDetail(StartTerminal()));
            Assert.True(await FirstOfflineDetail(new DesiredWestPaySettings { TerminalAddress = $"127.0.0.1:{TormevelService.FreePort()}", Tid = "80000001" }));
        }

        /// <summary>
        /// Starts a monitor and waits up to 20 seconds for the first Offline detail in any
        /// MonitorEvent, then returns its offline flag. A timeout throws and fails the test.
        /// </summary>
        private async Task<bool> FirstOfflineDetail(DesiredWestPaySettings settings)
        {
            var monitor = new WestPayTerminalMonitor(settings, _kiosk, "PaymentTerminal");
            await monitor.Start();
            var status = await monitor.Events.OfType<MonitorEvent>()
                .SelectMany(e => e.details.OfType<Terminal.Offline>()).FirstAsync().Timeout(TimeSpan.FromSeconds(20));
            monitor.Dispose();
            return status.offline;
        }

        /// <summary>
        /// Wraps a stop or close action as IDisposable so it can go into _cleanup.
        /// </summary>
        private class Cleanup : IDisposable
        {
            private readonly Action _action;
            public Cleanup(Action action) => _action = action;
            public void Dispose() => _action();
        }
    }
}

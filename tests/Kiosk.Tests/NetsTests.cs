/*
 * Runs the card payment handler and its terminal client against a simulated PIN pad that the
 * kiosk's controller factory supplies. The amount requested decides the outcome. 12.50 is
 * approved, and that payment is then voided and reconciled. 12.13 is refused by the card, and
 * 12.99 gets no host answer. Each test creates its own terminal and closes it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TORMEVEL;
using TORMEVEL.Contracts;
using TORMEVEL.Integrations.Nets;
using TORMEVEL.Integrations.Nets.Protocols;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.TransactionConnector;
using Xunit;

namespace Kiosk.Tests
{
    // The BAXI control stand-in (stubs/BBS.BAXI) plays the PIN pad; the kiosk's own factory hands it out.
    public class NetsTests : IDisposable
    {
        /// <summary>
        /// Maps the issuer name the pad reports to the name shown on payments. The pattern is
        /// anchored, so only an exact match is renamed.
        /// </summary>
        private static readonly DesiredNetsSettings Settings = new DesiredNetsSettings { CardIssuerMapping = new List<Mapping> { new Mapping("^visa$", "Visa") } };
        /// <summary>
        /// Shared by every handler built in one test, so the void, the reconciliation and the
        /// status query after a payment all act on the same terminal.
        /// </summary>
        private readonly NetsPaymentTerminal _terminal = new NetsPaymentTerminal(new NetsTerminalClient(new NetsBaxiControllerFactory(), Settings));

        public void Dispose() => _terminal.Close();

        // As TransactionRequestHandler creates it for the pinpad "Nets", with the terminal monitor's terminal.
        private NetsPaymentHandler Handler() =>
            new NetsPaymentHandler("order-10", new TransactionSocketConnector(), new TransactionCancellationToken(), "Basic", new DesiredKioskSettings(), Settings, _terminal);

        [Fact]
        public async Task PayVoidReconcileStatus()
        {
            var handler = Handler();
            var payment = await handler.ReservePayment(new PaymentRequestData(12.50m));

            Assert.Equal("Visa", payment.CardIssuer);
            Assert.Equal("100001", payment.SiteId);
            Assert.Equal("10000001", payment.TerminalId);
            Assert.Equal("Chip", payment.CardEntryMode);
            Assert.Contains("12.50", payment.TransactionReceipt);
            // The transaction token is JSON that carries the amount. VoidPayment gets it back as
            // is.
            Assert.Equal(12.50m, Newtonsoft.Json.Linq.JObject.Parse(payment.TransactionToken).Value<decimal>("Amount"));

            await handler.VoidPayment(payment.TransactionToken, payment.PaymentAuthDateTime);
            Assert.True((await _terminal.ManualReconciliationAsync(TimeSpan.FromSeconds(10))).Success);
            var status = await _terminal.UpdateStatusAsync(TimeSpan.FromSeconds(10));
            Assert.False(status.Offline);
            Assert.False(status.CardInserted);
        }

        [Fact]
        public async Task ReservePayment_RefusedByTheCard_ThrowsNotApproved()
        {
            var refused = await Assert.ThrowsAsync<TransactionNotApprovedException>(() => Handler().ReservePayment(new PaymentRequestData(12.13m)));

            Assert.Equal("Refusal", refused.TransactionError);
            // A refusal still carries the payment result, and the issuer name in it is already
            // mapped.
            Assert.Equal("Visa", refused.TransactionPaymentResult.CardIssuer);
        }

        [Fact]
        public async Task ReservePayment_NoAnswerFromTheHost_ThrowsNotApproved()
        {
            var failed = await Assert.ThrowsAsync<TransactionNotApprovedException>(() => Handler().ReservePayment(new PaymentRequestData(12.99m)));

            Assert.Equal("Timeout", failed.TransactionError);
        }
    }
}

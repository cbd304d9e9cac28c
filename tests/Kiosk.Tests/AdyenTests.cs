/*
 * Runs AdyenPaymentHandler and AdyenTerminalMonitor against local AdyenTerminalServer instances,
 * reached over HTTP on 127.0.0.1. Each Settings call starts one server and keeps it in _terminals,
 * and Dispose shuts all of them down after the test. A module initializer runs before any test so
 * that the first System.Web call does not replace the configuration system the tests read
 * App.config through. The ModuleInitializerAttribute declared at the end lets the compiler treat
 * that method as a module initializer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AdyenTerminal;
using TORMEVEL;
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Monitors;
using TORMEVEL.Integrations.Adyen;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.TransactionConnector;
using Xunit;

namespace Kiosk.Tests
{
    public class AdyenTests : IDisposable
    {
        private readonly List<AdyenTerminalServer> _terminals = new List<AdyenTerminalServer>();

        public void Dispose() => _terminals.ForEach(t => t.Dispose());

        /// <summary>
        /// Port 0 leaves the choice of port to the server, and the port is read back from
        /// terminal.Port. Both endpoints lead to the same server, so UseEndpointType alone decides
        /// which of the two paths is used. The issuer pattern ^mc$ matches only the exact text mc.
        /// </summary>
        private DesiredAdyenSettings Settings(string endpointType, bool decline = false)
        {
            var terminal = new AdyenTerminalServer(0, decline);
            _terminals.Add(terminal);
            return new DesiredAdyenSettings
            {
                POIID = "V400m-324688179", Environment = "Test", UseEndpointType = endpointType,
                TerminalLocalEndpoint = $"http://127.0.0.1:{terminal.Port}/nexo",
                AdyenCloudEndpoint = $"http://127.0.0.1:{terminal.Port}/sync", XApiKey = "test-key", MerchantAccount = "Kiosk",
                KeyIdentifier = "kiosk-key", Password = "secret", KeyVersion = "1",
                CardIssuerMapping = new List<Mapping> { new Mapping("^mc$", "MasterCard") },
            };
        }

        /// <summary>
        /// Its Currency of EUR is what the receipt check expects to see beside the amount.
        /// </summary>
        private static readonly DesiredKioskSettings Kiosk = new DesiredKioskSettings { KioskId = "kiosk-1", Currency = "EUR", CultureCode = "en-GB" };

        // As TransactionRequestHandler creates it for the pinpad "Adyen".
        private static AdyenPaymentHandler Handler(DesiredAdyenSettings settings) =>
            new AdyenPaymentHandler("order-7-0000012345", new TransactionSocketConnector(), new TransactionCancellationToken(), "Basic", Kiosk, settings);

        [Fact]
        public async Task ReservePayment_OnTheLocalTerminal_ReadsTheCustomerReceipt()
        {
            // An amount of 12.50m with the kiosk's EUR currency should show up on the receipt as
            // "Total:\tEUR 12.50".
            var result = await Handler(Settings("Local")).ReservePayment(new PaymentRequestData(12.50m));

            Assert.Equal("V400m-324688179", result.TerminalId);
            Assert.Equal("ICC", result.CardEntryMode);
            Assert.Equal("A0000000041010", result.Aid);
            Assert.Equal("MasterCard", result.CardIssuer);
            Assert.Equal("541333 **** 0014", result.MaskedCardNumber);
            // Only the yyyyMMdd prefix is compared, since the time part of the authorisation
            // cannot be predicted.
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), result.PaymentAuthDateTime.Substring(0, 8));
            // The token equals the reference, and it is the token that VoidPayment is later given.
            Assert.Equal(result.TransactionReference, result.TransactionToken);
            Assert.Contains("Total:\tEUR 12.50", result.TransactionReceipt);
        }

        [Fact]
        public async Task VoidPayment_ReversesTheTransactionOnce()
        {
            var handler = Handler(Settings("Cloud"));
            var result = await handler.ReservePayment(new PaymentRequestData(8m));

            await handler.VoidPayment(result.TransactionToken, result.PaymentAuthDateTime);
            // A second void of the same token is expected to fail, with TransactionResult
            // "Failure".
            var again = await Assert.ThrowsAsync<TransactionNotApprovedException>(() => handler.VoidPayment(result.TransactionToken, result.PaymentAuthDateTime));
            Assert.Equal("Failure", again.TransactionResult);
        }

        [Fact]
        public async Task ReservePayment_Declined_ThrowsNotApprovedWithTheReceipt()
        {
            // With decline set, the server refuses the payment. The exception still carries the
            // receipt with its DECLINED line and a TransactionError.
            var declined = await Assert.ThrowsAsync<TransactionNotApprovedException>(() => Handler(Settings("Cloud", decline: true)).ReservePayment(new PaymentRequestData(3m)));

            Assert.Contains("Result:\tDECLINED", declined.TransactionPaymentResult.TransactionReceipt);
            Assert.NotNull(declined.TransactionError);
        }

        [Fact]
        public void TerminalMonitor_ReportsOkThenOfflineWhenTheTerminalIsGone()
        {
            // A 50 ms interval makes the monitor check often enough to see the server go away
            // within the 10 s waits.
            var settings = Settings("Cloud");
            settings.TerminalMonitorInterval = 50;
            var monitor = new AdyenTerminalMonitor(settings, Kiosk, "terminal");
            var connections = new BlockingCollection<string>();
            monitor.Start();
            // Each event maps to its ServerConnection detail, or to null when the event has none.
            using (monitor.Events.Subscribe(e => connections.Add(((MonitorEvent)e).details.OfType<MonitorEvent.Terminal.ServerConnection>().FirstOrDefault()?.serverConnection)))
            {
                try
                {
                    // The token cancels after 10 s, so Take throws instead of blocking forever
                    // when no status arrives.
                    Assert.Equal("OK", connections.Take(new System.Threading.CancellationTokenSource(10000).Token));
                    // The only server started in this test is taken away, so the monitor should
                    // next report OFFLINE.
                    _terminals[0].Dispose();
                    // Events without a connection detail arrive as null and are skipped while
                    // waiting for OFFLINE.
                    Assert.Contains("OFFLINE", connections.GetConsumingEnumerable(new System.Threading.CancellationTokenSource(10000).Token).Where(c => c != null).Take(1));
                }
                finally
                {
                    // The monitors' stop flag is shared by all of them, so this one is put to sleep instead of stopped.
                    settings.TerminalMonitorInterval = int.MaxValue;
                }
            }
        }
    }

    /// <summary>
    /// The Adyen handler reads its receipt lines with System.Web's HttpUtility. On Mono the first such call sets up
    /// System.Web's configuration system in place of the AppDomain's, which in the test runner's AppDomain holds none
    /// of the tests' App.config settings. This lets System.Web set itself up before any test runs and puts the
    /// runner's configuration system back.
    /// </summary>
    internal static class SystemWebConfiguration
    {
        [ModuleInitializer]
        internal static void KeepTheTestsAppConfig()
        {
            // Reads ConfigurationManager's private static configSystem field by reflection. When
            // the field does not exist, nothing is saved or restored, but ParseQueryString still
            // runs.
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var runners = configSystem?.GetValue(null);
            // This first HttpUtility call is the one that makes System.Web set up its
            // configuration.
            System.Web.HttpUtility.ParseQueryString("key=value");
            configSystem?.SetValue(null, runners);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler recognises module initializers by this attribute's full name, so declaring it
    /// here lets a framework without the type still use [ModuleInitializer].
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

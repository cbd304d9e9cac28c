/*
 * Tests the payment, printing, initialisation and monitoring classes of one kiosk integration
 * against a local kiosk web service that each test starts on a free port, with receipts written as
 * text files into a fresh temporary folder. Switches on the service, such as Decline, FailPrinting
 * and the printer's state, make it refuse or fail, and the tests check how the handlers surface
 * that: as specific exceptions or as failed results. Monitor tests start a monitor, collect its
 * first events as JSON and look for fields in that text; child monitors are built by class name
 * the way the service program does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenvidexKioskService;
using TORMEVEL;
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Monitors;
using TORMEVEL.Integrations.RENVIDEX;
using TORMEVEL.OrderHandlers;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.PrintingHandlers;
using TORMEVEL.TransactionConnector;
using Xunit;
using ZALDAFEN.Services.Core.Order.Receipts;

namespace Kiosk.Tests
{
    /// <summary>009 against the RENVIDEX kiosk web service stand-in, each test on its own port.</summary>
    public class RenvidexTests : IDisposable
    {
        /// <summary>
        /// A new folder name per test instance, so Printed sees only this test's receipts; Dispose
        /// deletes it with its contents.
        /// </summary>
        private readonly string _receipts = Path.Combine(Path.GetTempPath(), "renvidex-" + Guid.NewGuid().ToString("N"));
        private readonly KioskWebService _service;
        private readonly RenvidexWSClientConfiguration _configuration;

        public RenvidexTests()
        {
            _service = new KioskWebService(TormevelService.FreePort(), _receipts);
            // The configuration points at the port the service reports.
            _configuration = Configuration(_service.Port);
        }

        public void Dispose()
        {
            _service.Dispose();
            Directory.Delete(_receipts, true);
        }

        /// <summary>
        /// Also used with a free port, so a monitor points at no service.
        /// </summary>
        private static RenvidexWSClientConfiguration Configuration(int port) =>
            new RenvidexWSClientConfiguration { ServerAddress = "127.0.0.1", ServerPort = port, Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Each handler gets a new connector and token, so handlers in one test share no state.
        /// </summary>
        private RenvidexPaymentHandler PaymentHandler() =>
            RenvidexPaymentHandler.Create("kiosk-1-000042", _configuration, new TransactionSocketConnector(), new TransactionCancellationToken());

        /// <summary>The monitors are left polling: Stop sets a flag that every instance of the class shares.</summary>
        private static List<string> FirstEvents(TORMEVEL.Monitor.IMonitor monitor, int count)
        {
            // Started but never stopped, as the summary explains.
            monitor.Start();
            // Blocks until count events arrive or 20 seconds pass, which throws; each event is
            // serialized so tests can match JSON fragments.
            return monitor.Events.Take(count).Timeout(TimeSpan.FromSeconds(20)).ToList().Wait().Select(e => JsonConvert.SerializeObject(e)).ToList();
        }

        [Fact]
        public void ReservePayment_Declined_ThrowsTransactionNotApprovedWithTheResult()
        {
            // The service answers with this error, and the handler copies it into
            // TransactionError.
            _service.Decline = "Refusal";

            // Wait wraps the handler's exception in an AggregateException, hence the
            // InnerException checks.
            var e = Assert.Throws<AggregateException>(() => PaymentHandler().ReservePayment(new PaymentRequestData(5m)).Wait());

            var notApproved = Assert.IsType<TransactionNotApprovedException>(e.InnerException);
            Assert.Equal("Refusal", notApproved.TransactionError);
            // The terminal id comes from the service's reply; the configuration holds none.
            Assert.Equal("77172501", notApproved.TransactionPaymentResult.TerminalId);
        }

        [Fact]
        public void ReservePayment_CancelledOnTheTerminal_ThrowsThePaymentHandlersTransactionCanceledException()
        {
            _service.Decline = "Cancel";

            var e = Assert.Throws<AggregateException>(() => PaymentHandler().ReservePayment(new PaymentRequestData(5m)).Wait());

            // Named in full, from the payment handlers' namespace; a Cancel answer maps to this
            // type instead of TransactionNotApprovedException.
            var canceled = Assert.IsType<TORMEVEL.PaymentHandlers.TransactionCanceledException>(e.InnerException);
            Assert.Equal("Cancel", canceled.TransactionError);
        }

        [Fact]
        public void VoidPayment_ReversesTheReservedTransaction()
        {
            var handler = PaymentHandler();
            // Result blocks until the reservation ends.
            var result = handler.ReservePayment(new PaymentRequestData(7m)).Result;

            handler.VoidPayment(result.TransactionToken).Wait();

            // Reversed once: the service no longer knows the token, and each of the three tries is refused.
            var e = Assert.Throws<AggregateException>(() => handler.VoidPayment(result.TransactionToken).Wait());
            // The handler's final error names the attempt count.
            Assert.Contains("after 3 attempts", e.InnerException.Message);
        }

        [Fact]
        public void ConfirmAndVoid_BeforeAReservation_AreRefused()
        {
            var handler = PaymentHandler();

            // GetResult rethrows the InvalidOperationException itself, unlike Wait, so
            // Assert.Throws sees it directly.
            Assert.Throws<InvalidOperationException>(() => handler.ConfirmPayment().GetAwaiter().GetResult());
            Assert.Throws<InvalidOperationException>(() => handler.VoidPayment("token").GetAwaiter().GetResult());
        }

        [Fact]
        public void RenvidexInitialize_HandsTheLoggingParametersToTheService()
        {
            // The constructor alone sends the parameters; the object is not kept.
            new RenvidexInitialize(_configuration, "instrumentation-key", "Debug", "kiosk-1");

            // The service records the three values in the order they were passed.
            Assert.Equal(new[] { "instrumentation-key", "Debug", "kiosk-1" }, _service.LoggingParameters);
        }

        [Fact]
        public void RenvidexMonitor_PublishesVersionKioskStateAndRunningThenAHeartbeat()
        {
            // The first event carries the kiosk state and service state together; the second is
            // the heartbeat.
            var events = FirstEvents(new RenvidexMonitor(_configuration, 60000, "RenvidexMonitor"), 2);

            Assert.Contains("\"kioskState\":\"OPEN\"", events[0]);
            Assert.Contains("\"renvidexState\":\"Running\"", events[0]);
            Assert.Contains("+Heartbeat", events[1]);
        }

        [Fact]
        public void RenvidexMonitor_WithoutTheService_ReportsStoppedAndUnknown()
        {
            // With nothing on the port, the monitor still publishes, reporting Stopped and
            // UNKNOWN.
            var events = FirstEvents(new RenvidexMonitor(Configuration(TormevelService.FreePort()), 60000, "RenvidexMonitor"), 1);

            Assert.Contains("\"kioskState\":\"UNKNOWN\"", events[0]);
            Assert.Contains("\"renvidexState\":\"Stopped\"", events[0]);
        }

        [Theory]
        [InlineData("TORMEVEL.Integrations.RENVIDEX.RenvidexTerminalMonitor", "\"sourceId\":\"TerminalNets\"", "\"serverConnection\":\"ONLINE\"")]
        [InlineData("TORMEVEL.Integrations.RENVIDEX.RenvidexPrinterMonitor", "\"sourceId\":\"KioskPrinter\"", "\"paperEmpty\":false")]
        [InlineData("TORMEVEL.Integrations.RENVIDEX.RenvidexBoxMonitor", "\"sourceType\":\"RenvidexBoxMonitor\"", "\"lockState\":\"UNLOCKED\"")]
        [InlineData("TORMEVEL.Integrations.RENVIDEX.RenvidexTouchDisplayMonitor", "\"sourceType\":\"RenvidexTouchDisplayMonitor\"", "\"state\":\"NOT_DETECTED\"")]
        public void ChildMonitor_CreatedByNameAsProgramDoes_PublishesItsDevicesStatus(string className, string source, string detail)
        {
            // Program.StartMonitoring: the assembly is the class name less its last segment.
            var monitor = (TORMEVEL.Monitor.IMonitor)Activator.CreateInstance(className.Substring(0, className.LastIndexOf('.')), className, true,
                BindingFlags.Default, null, new object[] { _configuration, 200L, "child" }, null, null).Unwrap();
            // Built from the class name as the namespace plus type, with a long interval of 200
            // and a name; its update requests go to a separate parent monitor's RequestUpdate, and
            // that parent is never started.
            monitor.SetRequestUpdateFunc(new RenvidexMonitor(_configuration, 60000, "RenvidexMonitor").RequestUpdate);

            // Only the first event is needed; source and detail are matched as JSON fragments.
            var first = FirstEvents(monitor, 1)[0];

            Assert.Contains(source, first);
            Assert.Contains(detail, first);
        }

        [Fact]
        public void RenvidexPrinterMonitor_RepublishesOnlyThePrinterThatChanged()
        {
            // 200 ms polling, with an update function that does nothing.
            var monitor = new RenvidexPrinterMonitor(_configuration, 200, "printers");
            monitor.SetRequestUpdateFunc(() => { });
            monitor.Start();
            // Keeps only per-printer events: those of this type whose sourceId is not the
            // monitor's own name.
            var changes = monitor.Events.Where(e => ((MonitorEvent)e).sourceType == nameof(RenvidexPrinterMonitor) && ((MonitorEvent)e).sourceId != "printers")
                .Select(e => JsonConvert.SerializeObject(e)).Replay();
            // Replay records every event from Connect on, so the Skip counts below all index one
            // sequence.
            using (changes.Connect())
            {
                // The first two events are awaited before the printer changes, so the third can
                // only follow that change.
                changes.Take(2).Timeout(TimeSpan.FromSeconds(20)).Wait();
                _service.ReceiptPrinter.PaperEmpty = true;

                var third = changes.Skip(2).Take(1).Timeout(TimeSpan.FromSeconds(20)).Wait();

                Assert.Contains("\"sourceId\":\"KioskPrinter\"", third);
                Assert.Contains("\"paperEmpty\":true", third);

                // A printer without a status update for over ten minutes is taken as failed.
                _service.ReceiptPrinter.LastUpdated = DateTime.Now.AddMinutes(-70);
                var fourth = changes.Skip(3).Take(1).Timeout(TimeSpan.FromSeconds(20)).Wait();
                Assert.Contains("\"sourceId\":\"KioskPrinter\"", fourth);
                Assert.Contains("\"fatalError\":true", fourth);

                // A paused monitor still stops.
                monitor.Pause();
                try
                {
                    // Stop runs on another task with a ten second bound, so a hang fails the
                    // assertion instead of blocking the test run.
                    Assert.True(Task.Run(() => monitor.Stop()).Wait(TimeSpan.FromSeconds(10)));
                }
                finally
                {
                    // Resumed even if Stop did not return in time.
                    monitor.Resume();
                }
            }
        }

        /// <summary>
        /// Region, culture and ids pick and fill the template; eatin in the order prints as ÄTA
        /// HÄR.
        /// </summary>
        private RenvidexPrintingHandler PrintingHandler() =>
            RenvidexPrintingHandler.Create(
                new DesiredKioskSettings { PrintingRegion = "sweden", CultureCode = "sv-SE", StoreId = 1234, KioskId = "kiosk-1" },
                _configuration, new TransactionSocketConnector(), new TransactionCancellationToken(), typeof(RenvidexTests).Assembly, "Kiosk.Tests");

        private static PlaceOrderRequest Order() => new PlaceOrderRequest
        {
            order = new PlaceOrderRequest.PlaceOrderOrder { amount = 125m, currency = "SEK", menuType = "eatin", uICultureCode = "sv-SE" }
        };

        private static PlaceOrderResult Placed() => new PlaceOrderResult
        {
            WasOrderPlacedSuccessfully = true,
            CheckNumber = "42",
            OrderReceiptData = new OrderReceiptData
            {
                CurrencyDecimalDigits = 2,
                TotalPrice = new OrderReceiptMultipleOrderLinePrice { Gross = 12500, Net = 10000, Vat = new[] { new OrderReceiptVat { VatType = "25%", Amount = 2500 } } },
                OrderLines = new[]
                {
                    new OrderReceiptOrderLine
                    {
                        // Prices are in minor units with two decimal digits: Gross 12500 prints as
                        // 125 on the Burger line; the Add child prints indented as +Cheese.
                        Title = "Burger", Quantity = 1, LinePrice = new OrderReceiptOrderLinePrice { Gross = 12500 },
                        OrderLines = new[] { new OrderReceiptOrderLine { Title = "Cheese", DisplayType = OrderReceiptOrderLineDisplayType.Add } }
                    }
                }
            }
        };

        /// <summary>
        /// TransactionReceipt is printed as is by PrintTransactionReceipt.
        /// </summary>
        private static PaymentReservationResult Paid() => new PaymentReservationResult
        {
            CardIssuer = "VISA", MaskedCardNumber = "************0119", PaymentAuthDateTime = "20240131093000", TotalAmount = 125m,
            VerificationMethod = "Pin", CardEntryMode = "Chip", TransactionReceipt = "KORTKVITTO\nKOP 125.00"
        };

        /// <summary>
        /// Single throws unless exactly one file ends with the suffix, so each print must write
        /// exactly one file.
        /// </summary>
        private string Printed(string what) => File.ReadAllText(Directory.GetFiles(_receipts, $"*-{what}.txt").Single());

        [Fact]
        public void PrintReceipt_RendersTheOrderWithTheUploadedTemplate()
        {
            var result = PrintingHandler().PrintReceipt(Order(), Placed(), Paid(), PrintingTarget.Kiosk, "CashReceipt");

            Assert.True(result.Success);
            Assert.Equal("Kvitto\nNotanummer 42 ÄTA HÄR\n1 Burger 125\n  +Cheese\nVISA ************0119\n", Printed("KioskPrinter-CashReceipt"));
        }

        [Fact]
        public void PrintTransactionReceipt_PrintsTheTerminalsReceipt()
        {
            var handler = PrintingHandler();

            Assert.True(handler.PrintTransactionReceipt(Paid()).Success);
            Assert.Equal("KORTKVITTO\nKOP 125.00", Printed("TransactionReceipt"));
            // A result with no terminal receipt prints nothing and reports failure.
            Assert.False(handler.PrintTransactionReceipt(new PaymentReservationResult()).Success);
        }

        [Fact]
        public void Printing_UnsupportedTypeThrowsAndAFailingPrinterReturnsFailure()
        {
            var handler = PrintingHandler();
            // Fiscal is an unsupported type, so it throws instead of returning a failed result.
            Assert.Throws<NotSupportedException>(() => handler.PrintReceipt(Order(), Placed(), Paid(), PrintingTarget.Kiosk, "Fiscal"));

            // With the service failing to print, both kinds of print return Success false rather
            // than throwing.
            _service.FailPrinting = true;

            Assert.False(handler.PrintReceipt(Order(), Placed(), Paid(), PrintingTarget.Kiosk, "CashReceipt").Success);
            Assert.False(handler.PrintTransactionReceipt(Paid()).Success);
        }
    }
}

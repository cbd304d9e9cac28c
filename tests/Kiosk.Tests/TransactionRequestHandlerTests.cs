/*
 * These are end-to-end purchase tests against the service process held by the shared
 * TormevelService fixture. Each test posts to /transaction/do, and some also post to
 * /transaction/abort. It then reads the event names pushed on a /transaction socket and inspects
 * what the fixture captured: orders in Orders, files in printer queue folders, or receipts in the
 * web service's output folder. Constructors drain Orders so each test sees only its own orders.
 * Settings changed through Switch or Start are restored in Dispose or in a finally block. The
 * shared Collection keeps these classes from running in parallel against the one process.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RenvidexKioskService;
using Xunit;
using static Kiosk.Tests.TormevelService;

namespace Kiosk.Tests
{
    /// <summary>
    /// Purchases (POST /transaction/do) on TORMEVEL.exe with the Fake pinpad and printer, the orders placed with
    /// FO Services (LocalOrderHandler) played by the test, the events read on /transaction as the GUI does.
    /// </summary>
    [Collection("TORMEVEL")]
    public class TransactionRequestHandlerTests : IDisposable
    {
        /// <summary>
        /// This is the request body for every purchase: 129.00 SEK, one product and receipt type
        /// 'cashreceipt'. Tests make variants with Replace, for example '129.00' to '129.13' or
        /// 'cashreceipt' to 'giftreceipt'.
        /// </summary>
        internal const string Order = "{'order':{'amount':129.00,'currency':'SEK','menuType':'EatIn','basket':[{'$type':'ProductSimple'," +
            "'id':12,'title':'Burger'}],'uICultureCode':'sv-SE','menuCultureCode':'sv-SE'},'ReceiptType':'cashreceipt'}";

        /// <summary>
        /// This settings patch sends the kiosk receipt to the 'kiosk' queue and the restaurant
        /// printer's output to the 'restaurant' queue. The spooler test uses it.
        /// </summary>
        private const string SpoolerPrinters = "{'PrintingRegion':'sweden','PrinterName':'SNBC Printer S80','KioskPrinterSettings':{'PrinterQueueName':" +
            "'kiosk'},'RestaurantPrinterName':'SNBC Printer R180II','RestaurantPrinterSettings':{'PrinterQueueName':'restaurant'}}";

        private readonly TormevelService _kiosk;
        private readonly ServiceSocket _transaction;
        /// <summary>
        /// Set once a test patches settings, so Dispose calls the parameterless Switch and the next
        /// test starts from the default settings.
        /// </summary>
        private bool _switched;

        /// <summary>
        /// Starts the service and empties Orders of anything left by earlier tests. The
        /// /transaction socket is opened last, so it collects only this test's events.
        /// </summary>
        public TransactionRequestHandlerTests(TormevelService kiosk)
        {
            _kiosk = kiosk;
            _kiosk.Start();
            while (_kiosk.Orders.TryTake(out _)) { }
            _transaction = new ServiceSocket("/transaction");
        }

        public void Dispose()
        {
            // Clears the order endpoint override so the next test gets the default answer.
            _kiosk.FoServicesAnswer = null;
            _transaction.Dispose();
            if (_switched)
                _kiosk.Switch();
        }

        private void Switch(string settingsPatch)
        {
            _switched = true;
            _kiosk.Switch(settingsPatch);
        }

        /// <summary>
        /// Reads the one file in the queue's 'printed' folder and decodes it as code page 437.
        /// Single throws if the queue printed nothing or printed more than once.
        /// </summary>
        internal static string Printed(string queue) =>
            Encoding.GetEncoding("IBM437").GetString(File.ReadAllBytes(Directory.GetFiles(Path.Combine(queue, "printed")).Single()));

        /// <summary>
        /// Runs the POST on a thread-pool task so the test can abort or read events while the call
        /// is still running. Result gives the status code and the body. With the default reference,
        /// the order's Kiosk-DeviceId header is expected to be 'kiosk-1', the part before ':'.
        /// </summary>
        internal static Task<(int, string)> Purchase(string reference = "kiosk-1:order-8", string body = Order) =>
            Task.Run(() => Call("POST", "/transaction/do?refnr=" + reference, body));

        [Fact]
        public void Purchase_PaysPlacesTheOrderConfirmsAndPrints_ReportingEachStep()
        {
            Assert.Equal(200, Purchase().Result.Item1);

            // For a successful purchase, the payment is reserved before the order is placed and is
            // confirmed only after placement completes. Printing follows both.
            Assert.Equal(new[] { "PaymentMethodSelected", "PaymentReservationCompleted", "OrderPlacementCompleted", "PaymentConfirmationCompleted",
                "ReceiptPrintingStarted", "ReceiptPrintingCompleted", "TransactionCompleted" }, _transaction.Names());
            var order = _kiosk.Orders.Take();
            Assert.Equal("kiosk-1", (string)order["headers"]["Kiosk-DeviceId"]);
            Assert.Equal(129.00m, (decimal)order["paymentDetails"]["amount"]);
            Assert.Equal("MasterCard", (string)order["paymentDetails"]["paymentMethod"]["cardIssuer"]);
            Assert.Equal("EatIn", (string)order["class"]);
            // The request body carries no store, so this store id comes from the service's own
            // settings.
            Assert.Equal(547, (int)order["store"]["id"]);
            Assert.Equal("Burger", (string)order["products"][0]["title"]);
        }

        [Fact]
        public void OrderPlacementFailure_VoidsThePayment_AndReportsTheError()
        {
            // Every order now gets a 500 answer, so placement fails after the payment was already
            // reserved.
            _kiosk.FoServicesAnswer = _ => (500, "{}");

            Assert.Equal(500, Purchase().Result.Item1);

            // After a failed order, neither confirmation nor printing follows. The log line shows
            // that the reserved payment was voided.
            Assert.Equal(new[] { "PaymentMethodSelected", "PaymentReservationCompleted", "OrderPlacementFailed" }, _transaction.Names());
            Assert.Contains("Payment of order 'kiosk-1:order-8' voided after the order failed", _kiosk.Log);
        }

        [Fact]
        public void Abort_WhileThePaymentIsReserved_VoidsIt_AndPlacesNoOrder()
        {
            // With no transaction running, abort is answered with 400.
            Assert.Equal(400, Call("POST", "/transaction/abort").Item1);

            var purchase = Purchase("kiosk-1:order-9");
            // Waits for PaymentMethodSelected so the abort arrives mid-payment. Next consumes
            // events up to this one, which is why Names below starts with
            // PaymentReservationCompleted.
            _transaction.Next(m => (string)m["Name"] == "PaymentMethodSelected");
            Assert.Equal(200, Call("POST", "/transaction/abort").Item1);

            // The aborted purchase answers 500, and no order reaches the endpoint within 500 ms.
            Assert.Equal(500, purchase.Result.Item1);
            Assert.Equal(new[] { "PaymentReservationCompleted", "UserRequestedTransactionAbort" }, _transaction.Names());
            Assert.False(_kiosk.Orders.TryTake(out _, 500));
        }

        [Fact]
        public void Abort_AfterThePointOfNoReturn_IsRefused()
        {
            // release holds back the order endpoint's answer so the transaction stays past the
            // point of no return while abort is tried. The 10-second wait bounds the hang if Set
            // is never reached.
            var release = new ManualResetEventSlim();
            _kiosk.FoServicesAnswer = _ => { release.Wait(10000); return (500, "{}"); };

            var purchase = Purchase();
            // Once the order reaches the endpoint, placement is under way, and abort is refused
            // with 403.
            _kiosk.Orders.Take();
            Assert.Equal(403, Call("POST", "/transaction/abort").Item1);
            // Lets the endpoint answer 500, so the purchase ends as a failed order.
            release.Set();

            Assert.Equal(500, purchase.Result.Item1);
        }

        [Fact]
        public void ChipDna_PaysOnTheChipDnaServersTerminal_ReportingTheCardSteps()
        {
            // The ChipDNA server runs on port 1869 while this block lasts. Switch points the
            // pinpad at it, and Dispose switches back.
            using (var server = new ChipDnaServer.Server(1869))
            {
                server.Start();
                Switch("{'PinpadName':'ChipDNA'}");

                Assert.Equal(200, Purchase().Result.Item1);

                // The first seven names come in a fixed order. CardRemovalCompleted can land
                // anywhere among the rest, so the rest are reordered with it first. OrderBy is a
                // stable sort, so the other names keep their order.
                var names = _transaction.Names(300);
                Assert.Equal(new[] { "PaymentMethodSelected", "CardRequested", "CardInserted", "PinEntryStarted", "PaymentReservationStarted",
                    "PaymentReservationCompleted", "CardRemovalRequested" }, names.Take(7));
                Assert.Equal(new[] { "CardRemovalCompleted", "OrderPlacementCompleted", "PaymentConfirmationCompleted", "ReceiptPrintingStarted",
                    "ReceiptPrintingCompleted", "TransactionCompleted" }, names.Skip(7).OrderBy(n => n == "CardRemovalCompleted" ? 0 : 1));
                var payment = _kiosk.Orders.Take()["paymentDetails"]["paymentMethod"];
                Assert.Equal(("VISA", "************0119"), ((string)payment["cardIssuer"], (string)payment["maskedCardNumber"]));
            }
        }

        [Fact]
        public void SpoolerPrinters_PrintTheReceipt_TheRestaurantPrinterBacksUpTheKiosks_AndWithBothDownTheKioskCloses()
        {
            // Each queue folder holds the printed files and a 'status' file, which is written
            // below to change the printer's state.
            var kioskPrinter = _kiosk.Queue("kiosk");
            var restaurantPrinter = _kiosk.Queue("restaurant");
            Switch(SpoolerPrinters);

            Assert.Equal(200, Purchase().Result.Item1);
            // Skip(4) drops the payment and order events and leaves the printing steps.
            Assert.Equal(new[] { "ReceiptPrintingStarted", "ReceiptPrintingCompleted", "TransactionCompleted" }, _transaction.Names(300).Skip(4));
            var receipt = Printed(kioskPrinter);
            Assert.StartsWith("\u001b@", receipt);
            Assert.Contains("KVITTO\nNotanummer 1", receipt);
            // VAT is included in the price at 12%: 129.00 / 1.12 gives a net of 115.18, and 129.00
            // minus 115.18 leaves 13.82 of VAT.
            Assert.Contains("1 Burger 129.00\nSubtotal 129.00\nMoms 12% 13.82\nNetto 115.18\nMasterCard", receipt);
            Assert.EndsWith("\u001dVB\0", receipt);

            // With the kiosk queue out of paper, the receipt is printed on the restaurant printer
            // and reported as backup printing.
            File.WriteAllText(Path.Combine(kioskPrinter, "status"), "PAPER_OUT");
            Assert.Equal(200, Purchase().Result.Item1);
            Assert.Equal(new[] { "ReceiptPrintingStarted", "BackupReceiptPrintingStarted", "BackupReceiptPrintingCompleted", "TransactionCompleted" },
                _transaction.Names(300).Skip(4));
            Assert.Contains("1 Burger 129.00", Printed(restaurantPrinter));

            // With both queues out of paper, the backup fails too, yet the purchase still answers
            // 200. The service then sends Status 'Closed' on /kiosk, which is opened before the
            // purchase so that message is not missed.
            File.WriteAllText(Path.Combine(restaurantPrinter, "status"), "PAPER_OUT");
            using (var gui = new ServiceSocket("/kiosk"))
            {
                Assert.Equal(200, Purchase().Result.Item1);
                Assert.Equal(new[] { "ReceiptPrintingStarted", "BackupReceiptPrintingStarted", "BackupReceiptPrintingFailed", "TransactionCompleted" },
                    _transaction.Names(300).Skip(4));
                Assert.Equal("Closed", (string)gui.Next("DesiredKioskSettingsMessage")["Settings"]["Status"]);
            }
        }

        [Fact]
        public void BadRequests_AreAnswered400_BeforeAnyPayment()
        {
            // These requests answer 400 with no event sent: no refnr, a truncated body, or an
            // unknown receipt type.
            Assert.Equal(400, Call("POST", "/transaction/do", Order).Item1);
            Assert.Equal(400, Purchase(body: "{'order':").Result.Item1);
            Assert.Equal(400, Purchase(body: Order.Replace("cashreceipt", "giftreceipt")).Result.Item1);

            Assert.Empty(_transaction.Names(300));
        }
    }

    /// <summary>
    /// Purchases on TORMEVEL.exe started with the RENVIDEX pinpad and kiosk printer (the Fake restaurant printer), against
    /// the RENVIDEX kiosk web service stand-in.
    /// </summary>
    [Collection("TORMEVEL")]
    public class TransactionRequestHandlerRenvidexTests : IClassFixture<TransactionRequestHandlerRenvidexTests.WebService>, IDisposable
    {
        /// <summary>
        /// This class fixture is shared by the class's tests: a KioskWebService on a free port that
        /// writes into a new temp folder. The class lists IDisposable again, so when xUnit disposes
        /// the fixture this Dispose runs, cleaning up the base and then deleting the folder.
        /// </summary>
        public sealed class WebService : KioskWebService, IDisposable
        {
            public WebService() : base(FreePort(), Path.Combine(Path.GetTempPath(), "renvidex-" + Guid.NewGuid().ToString("N")))
            {
            }

            public new void Dispose()
            {
                base.Dispose();
                Directory.Delete(OutputDirectory, true);
            }
        }

        private readonly TormevelService _kiosk;
        private readonly WebService _renvidex;
        private readonly ServiceSocket _transaction;

        public TransactionRequestHandlerRenvidexTests(TormevelService kiosk, WebService renvidex)
        {
            _kiosk = kiosk;
            _renvidex = renvidex;
            // The web service's address goes into the desired settings before Start, so the
            // started service pays and prints through this fixture.
            _kiosk.Desired("{'DesiredRenvidexSettings':{'ServerAddress':'127.0.0.1','ServerPort':" + renvidex.Port + "}}");
            _kiosk.Start("{'PinpadName':'RENVIDEX','PrinterName':'RENVIDEX','PrintingRegion':'sweden','RestaurantPrinterName':'SNBC Printer R180II'," +
                "'RestaurantPrinterSettings':{'PrinterQueueName':'restaurant'}}");
            while (_kiosk.Orders.TryTake(out _)) { }
            _transaction = new ServiceSocket("/transaction");
        }

        public void Dispose()
        {
            // Resets the fixture's failure switch and the order override, since the fixture
            // outlives each test.
            _renvidex.FailReversal = false;
            _kiosk.FoServicesAnswer = null;
            _transaction.Dispose();
        }

        [Fact]
        public void Renvidex_PaysAtTheKioskWebService_WhichPrintsTheReceiptWithTheUploadedTemplate()
        {
            Assert.Equal(200, TransactionRequestHandlerTests.Purchase().Result.Item1);

            Assert.Equal(new[] { "PaymentMethodSelected", "PaymentReservationCompleted", "OrderPlacementCompleted", "PaymentConfirmationCompleted",
                "ReceiptPrintingStarted", "ReceiptPrintingCompleted", "TransactionCompleted" }, _transaction.Names(300));
            Assert.Equal("************0119", (string)_kiosk.Orders.Take()["paymentDetails"]["paymentMethod"]["maskedCardNumber"]);
            // The fixture's folder is shared by the class, so only one kiosk cash receipt is read:
            // the one whose file name sorts last.
            var receipt = File.ReadAllText(Directory.GetFiles(_renvidex.OutputDirectory, "*-KioskPrinter-CashReceipt.txt").Max());
            Assert.Contains("Kvitto\nNotanummer 1", receipt);
            Assert.Contains("1 Burger 129.00\nSubtotal 129.00\nMoms 12% 13.82\nVISA ************0119", receipt);
        }

        [Fact]
        public void PerformReconciliation_ReconcilesTheRenvidexTerminal()
        {
            Assert.Equal("True", (string)_kiosk.Method("PerformReconciliation")["payload"]["result"]);
            Assert.Contains("RENVIDEX Reconciliation success.", _kiosk.Log);
        }

        [Fact]
        public void VoidFailure_AfterTheOrderFailed_PrintsTheZeroReceiptOnBothPrinters()
        {
            var restaurantPrinter = _kiosk.Queue("restaurant");
            // The void fails and the order fails, so the service prints a receipt for 0.00 on both
            // the kiosk and the restaurant printer.
            _renvidex.FailReversal = true;
            _kiosk.FoServicesAnswer = _ => (500, "{}");

            Assert.Equal(500, TransactionRequestHandlerTests.Purchase().Result.Item1);

            // After the void fails, the annul error is reported, followed by printing on both
            // printers. TransactionCompleted is not among the events.
            Assert.Equal(new[] { "PaymentMethodSelected", "PaymentReservationCompleted", "OrderPlacementFailed", "OrderPlacementFailedPaymentAnnulFailed",
                "ReceiptPrintingStarted", "ReceiptPrintingCompleted", "BackupReceiptPrintingStarted", "BackupReceiptPrintingCompleted" }, _transaction.Names(300));
            var kioskReceipt = File.ReadAllText(Directory.GetFiles(_renvidex.OutputDirectory, "*-KioskPrinter-CashReceipt.txt").Max());
            Assert.Contains("Notanummer 0", kioskReceipt);
            Assert.Contains("Subtotal 0.00\nMoms 0% 0.00", kioskReceipt);
            var restaurantReceipt = TransactionRequestHandlerTests.Printed(restaurantPrinter);
            Assert.Contains("Notanummer 0", restaurantReceipt);
            Assert.Contains("Subtotal 0.00\nMoms 0% 0.00\nNetto 0.00", restaurantReceipt);
        }
    }

    /// <summary>
    /// A purchase on TORMEVEL.exe started with each pinpad whose terminal settings are read at the start, against the
    /// terminal's stand-in (Nets: the BAXI stand-in, in the service); a declined payment.
    /// </summary>
    [Collection("TORMEVEL")]
    public class TransactionRequestHandlerTerminalTests
    {
        /// <summary>
        /// A static field, so one port is picked once and shared by the terminals started here and
        /// the PORT text in the settings.
        /// </summary>
        private static readonly int TerminalPort = FreePort();

        private readonly TormevelService _kiosk;

        public TransactionRequestHandlerTerminalTests(TormevelService kiosk)
        {
            _kiosk = kiosk;
            // Drains leftover orders. Each test then calls Start itself, because every test needs
            // different settings.
            while (_kiosk.Orders.TryTake(out _)) { }
        }

        /// <summary>
        /// Starts the terminal for the given pinpad name on TerminalPort and keeps the action that
        /// stops it. Only WestPay receives mode. Any other name leaves _stop null, so Dispose does
        /// nothing.
        /// </summary>
        private sealed class Terminal : IDisposable
        {
            private readonly Action _stop;

            public Terminal(string pinpad, string mode = "approve")
            {
                switch (pinpad)
                {
                    case "Adyen":
                        _stop = new AdyenTerminal.AdyenTerminalServer(TerminalPort).Dispose;
                        break;
                    case "Planet":
                        var planet = new PlanetTerminal.Terminal(TerminalPort);
                        planet.Start();
                        _stop = planet.Stop;
                        break;
                    case "WestPay":
                        var westPay = new WestPayTerminal.Terminal(TerminalPort, mode);
                        westPay.Start();
                        _stop = westPay.Stop;
                        break;
                }
            }

            public void Dispose() => _stop?.Invoke();
        }

        /// <summary>
        /// Each row gives the pinpad name, its settings with PORT replaced by TerminalPort, and the
        /// masked card number that terminal reports.
        /// </summary>
        [Theory]
        [InlineData("Adyen", "{'AdyenSettings':{'POIID':'V400m-1','Environment':'Test','UseEndpointType':'Local','TerminalLocalEndpoint':" +
            "'http://127.0.0.1:PORT/nexo','KeyIdentifier':'kiosk','Password':'any','KeyVersion':'1'}}", "541333 **** 0014")]
        [InlineData("Planet", "{'PlanetSettings':{'TerminalLocalEndpoint':'http://127.0.0.1:PORT/','TerminalId':'P400-1','RequesterLocationId':" +
            "'kiosk-1','TerminalModel':'p400'}}", "************0119")]
        [InlineData("WestPay", "{'WestPaySettings':{'TerminalAddress':'127.0.0.1:PORT','Tid':'80000001','Ppl':'ppl','Spdh':'spdh'}}", "476173******0119")]
        public void Purchase_PaysOnTheKiosksTerminal(string pinpad, string terminalSettings, string maskedCardNumber)
        {
            using (new Terminal(pinpad))
            {
                _kiosk.Desired(terminalSettings.Replace("PORT", TerminalPort.ToString()));
                // Desired is called first, so the terminal settings are in place when Start brings
                // the service up with this pinpad.
                _kiosk.Start("{'PinpadName':'" + pinpad + "'}");
                using (var transaction = new ServiceSocket("/transaction"))
                {
                    // Planet takes the last 20 characters of the reference, Adyen the number after its last '-'.
                    Assert.Equal(200, TransactionRequestHandlerTests.Purchase("kiosk-1:20261213-0042").Result.Item1);

                    Assert.Equal(new[] { "PaymentMethodSelected", "PaymentReservationCompleted", "OrderPlacementCompleted", "PaymentConfirmationCompleted",
                        "ReceiptPrintingStarted", "ReceiptPrintingCompleted", "TransactionCompleted" }, transaction.Names(300));
                    Assert.Equal(maskedCardNumber, (string)_kiosk.Orders.Take()["paymentDetails"]["paymentMethod"]["maskedCardNumber"]);
                }
            }
        }

        [Fact]
        public void WestPay_ADeclinedPayment_IsReported_AndTheTerminalsReceiptPrinted()
        {
            using (new Terminal("WestPay", "decline"))
            {
                var kioskPrinter = _kiosk.Queue("kiosk");
                _kiosk.Desired("{'WestPaySettings':{'TerminalAddress':'127.0.0.1:" + TerminalPort + "','Tid':'80000001','Ppl':'ppl','Spdh':'spdh'}}");
                _kiosk.Start("{'PinpadName':'WestPay','PrintingRegion':'sweden','PrinterName':'SNBC Printer S80','KioskPrinterSettings':{'PrinterQueueName':'kiosk'}}");
                using (var transaction = new ServiceSocket("/transaction"))
                {
                    // A declined payment answers 500. Instead of a purchase receipt, the
                    // terminal's failed-transaction receipt is printed, and no order is placed.
                    Assert.Equal(500, TransactionRequestHandlerTests.Purchase().Result.Item1);

                    Assert.Equal(new[] { "PaymentMethodSelected", "PaymentReservationFailed", "FailedTransactionReceiptPrintingStarted",
                        "FailedTransactionReceiptPrintingCompleted" }, transaction.Names(300));
                    var receipt = TransactionRequestHandlerTests.Printed(kioskPrinter);
                    Assert.Contains("AMOUNT 129.00 SEK", receipt);
                    Assert.Contains("DECLINED", receipt);
                    Assert.False(_kiosk.Orders.TryTake(out _));
                }
            }
        }

        [Fact]
        public void Nets_PaysWithTheBaxiTerminal_AndADeclinedPaymentIsReported_ThePinpadsReceiptPrinted_NoOrderPlaced()
        {
            _kiosk.Start("{'PinpadName':'Nets'}");
            using (var transaction = new ServiceSocket("/transaction"))
            {
                Assert.Equal(200, TransactionRequestHandlerTests.Purchase().Result.Item1);
                Assert.Equal("476173******0010", (string)_kiosk.Orders.Take()["paymentDetails"]["paymentMethod"]["maskedCardNumber"]);
                Assert.Equal("TransactionCompleted", transaction.Names(300).Last());

                var kioskPrinter = _kiosk.Queue("kiosk");
                // Adds the kiosk printer queue so the declined receipt can be read. The finally
                // block switches back even if an assertion fails.
                _kiosk.Switch("{'PinpadName':'Nets','PrintingRegion':'sweden','PrinterName':'SNBC Printer S80','KioskPrinterSettings':{'PrinterQueueName':'kiosk'}}");
                try
                {
                    // The BAXI stand-in's card refuses amounts ending in .13.
                    Assert.Equal(500, TransactionRequestHandlerTests.Purchase(body: TransactionRequestHandlerTests.Order.Replace("129.00", "129.13")).Result.Item1);

                    Assert.Equal(new[] { "PaymentMethodSelected", "PaymentReservationFailed", "FailedTransactionReceiptPrintingStarted",
                        "FailedTransactionReceiptPrintingCompleted" }, transaction.Names(300));
                    var receipt = TransactionRequestHandlerTests.Printed(kioskPrinter);
                    Assert.Contains("BUTIKSNR 547\nBUTIKSNR: 100001", receipt);
                    Assert.Contains("476173******0010", receipt);
                    Assert.False(_kiosk.Orders.TryTake(out _));
                }
                finally
                {
                    _kiosk.Switch("{'PinpadName':'Nets'}");
                }
            }
        }
    }
}

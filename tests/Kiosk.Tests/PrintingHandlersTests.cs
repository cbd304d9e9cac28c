/*
 * Drives WindowsPrintSpoolerPrintingHandler against a print queue kept in a temp folder. Each job
 * is written as printed/<n>.prn, numbered from 1. Files named status and jobstatus in the queue
 * folder set the printer and job states the handler sees. The expected bytes are built as
 * Initialize, then the text in IBM437, then a cut command, and compared byte for byte.
 * PrinterControlCodeTransformer is also tested on its own, for each printer family name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TORMEVEL.Contracts;
using TORMEVEL.OrderHandlers;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.PrintingHandlers;
using TORMEVEL.PrintingHandlers.PrinterControlCodeTransformers;
using TORMEVEL.TransactionConnector;
using Xunit;
using ZALDAFEN.Services.Core.Order.Receipts;

namespace Kiosk.Tests
{
    public class PrintingHandlersTests : IDisposable
    {
        /// <summary>
        /// Receipts are encoded in this code page, so letters such as Ä and Ö are compared as its
        /// single-byte codes.
        /// </summary>
        private static readonly Encoding Ibm437 = Encoding.GetEncoding("IBM437");
        private static readonly byte[] Initialize = { 0x1B, 0x40 };
        private static readonly byte[] FullCut = { 0x1D, 0x56, 65, 0 };
        private static readonly byte[] PartialCut = { 0x1D, 0x56, 66, 0 };

        // A print queue of the spooler stand-in; a queue name that is a full path names its folder.
        private readonly string _queue = Path.Combine(Path.GetTempPath(), "winspool-tests", Guid.NewGuid().ToString("N"));
        private readonly DesiredKioskSettings _kiosk;

        public PrintingHandlersTests()
        {
            Directory.CreateDirectory(_queue);
            // The receipt header is a JSON array, and each element is printed as its own line.
            _kiosk = new DesiredKioskSettings
            {
                PrintingRegion = "sweden", CultureCode = "sv-SE", KioskId = "kiosk-1", StoreId = 547,
                ReceiptSettings = new ReceiptSettings { Header = "[\"Välkommen\",\"Burger Bar\"]" },
                KioskPrinterSettings = new DesiredKioskSettings.PrinterSettings { PrinterQueueName = _queue, PrinterControlCode = "SNBC", TimeoutPrinting = 2000 }
            };
        }

        public void Dispose() => Directory.Delete(_queue, true);

        // As TransactionRequestHandler creates it for a spooler printer; the templates are embedded in this assembly.
        private WindowsPrintSpoolerPrintingHandler Spooler() => new WindowsPrintSpoolerPrintingHandler(
            new TransactionSocketConnector(), new TransactionCancellationToken(), _kiosk, typeof(PrintingHandlersTests).Assembly, _kiosk.KioskPrinterSettings);

        private static PlaceOrderRequest Order() => new PlaceOrderRequest
        {
            ReceiptType = "cashreceipt",
            order = new PlaceOrderRequest.PlaceOrderOrder { amount = 129m, currency = "SEK", menuType = "eatin", uICultureCode = "sv-SE" }
        };

        /// <summary>
        /// Passing no VAT entries makes an order the handler must refuse. See the last spooler
        /// test.
        /// </summary>
        private static PlaceOrderResult Placed(params OrderReceiptVat[] vat) => new PlaceOrderResult
        {
            WasOrderPlacedSuccessfully = true,
            CheckNumber = "4711",
            OrderReceiptData = new OrderReceiptData
            {
                CurrencyIsoCode = "SEK", CurrencyDecimalDigits = 2,
                TotalPrice = new OrderReceiptMultipleOrderLinePrice { Gross = 12900, Net = 11518, Vat = vat },
                OrderLines = new[]
                {
                    new OrderReceiptOrderLine
                    {
                        // The nested lines are printed indented by two spaces, with '+' for
                        // ShowPlus and '-' for ShowMinus.
                        Title = "Burger", Quantity = 1, LinePrice = new OrderReceiptOrderLinePrice { Gross = 12900 },
                        OrderLines = new[]
                        {
                            new OrderReceiptOrderLine { Title = "Cheese", DisplayType = OrderReceiptOrderLineDisplayType.ShowPlus, OrderLines = new OrderReceiptOrderLine[0] },
                            new OrderReceiptOrderLine { Title = "Onion", DisplayType = OrderReceiptOrderLineDisplayType.ShowMinus }
                        }
                    }
                }
            }
        };

        private static readonly OrderReceiptVat Vat12 = new OrderReceiptVat { VatType = "12%", Amount = 1382 };

        private static PaymentReservationResult Paid(string terminalReceipt = null) => new PaymentReservationResult
        {
            TotalAmount = 129m, CardIssuer = "VISA", MaskedCardNumber = "************0119", PaymentAuthDateTime = "20240501120000", TransactionReceipt = terminalReceipt
        };

        private byte[] Printed(int job) => File.ReadAllBytes(Path.Combine(_queue, "printed", job + ".prn"));

        private static byte[] Receipt(string text, byte[] cut) => Initialize.Concat(Ibm437.GetBytes(text)).Concat(cut).ToArray();

        [Fact]
        public void Spooler_PrintsTheOrderReceiptFromItsTemplate_AsTheKioskPrintersBytes()
        {
            var withoutMenuType = Order();
            withoutMenuType.order.menuType = null;
            using (var printer = Spooler())
            {
                Assert.True(printer.PrintReceipt(Order(), Placed(Vat12), Paid(), PrintingTarget.Kiosk, "cashreceipt").Success);
                Assert.True(printer.PrintReceipt(withoutMenuType, Placed(Vat12), Paid(), PrintingTarget.Kiosk, "cashreceipt").Success);
            }

            // The VAT type 12% prints as 0.12. Its amount 1382, with 2 decimal digits, prints as
            // 13.82, and gross 12900 prints as 129. The order receipt ends with a partial cut.
            Assert.Equal(Receipt("Välkommen\nBurger Bar\nNotanummer 4711\nÄTA HÄR\n1 Burger 129\n  +Cheese\n  -Onion\nMoms 0.12 13.82\nSubtotal 129\n"
                + "VISA ************0119\n", PartialCut), Printed(1));
            // Without a menu type, the take-away line is printed in place of the eat-in line.
            Assert.Contains("\nTA MED\n", Ibm437.GetString(Printed(2)));
        }

        [Fact]
        public void Spooler_PrintsTheTerminalsTransactionReceipt()
        {
            using (var printer = Spooler())
                Assert.True(printer.PrintTransactionReceipt(Paid("KORTKÖP VISA\nGODKÄNT")).Success);

            // The terminal's receipt is preceded by a store number line and ends with a full cut.
            Assert.Equal(Receipt("BUTIKSNR 547\nKORTKÖP VISA\nGODKÄNT\n", FullCut), Printed(1));
        }

        [Fact]
        public void Spooler_FailsOutOfPaper_OnAJobErrorOrTimeout_WithoutAQueue_OrWithoutATerminalReceipt()
        {
            using (var printer = Spooler())
            {
                // PAPER_OUT makes printing fail before any job file is written.
                File.WriteAllText(Path.Combine(_queue, "status"), "PAPER_OUT");
                Assert.False(printer.PrintReceipt(Order(), Placed(Vat12), Paid(), PrintingTarget.Kiosk, "cashreceipt").Success);
                Assert.Empty(Directory.GetFiles(_queue, "*.prn", SearchOption.AllDirectories));
                File.Delete(Path.Combine(_queue, "status"));

                // A job marked ERROR fails but has already been written as 1.prn.
                File.WriteAllText(Path.Combine(_queue, "jobstatus"), "ERROR");
                Assert.False(printer.PrintReceipt(Order(), Placed(Vat12), Paid(), PrintingTarget.Kiosk, "cashreceipt").Success);
                // The handler reads the settings object it was given each time it prints, so
                // lowering the timeout after construction takes effect. Job 2 then stays PRINTING
                // past 300 ms and fails.
                _kiosk.KioskPrinterSettings.TimeoutPrinting = 300;
                File.WriteAllText(Path.Combine(_queue, "jobstatus"), "PRINTING");
                Assert.False(printer.PrintReceipt(Order(), Placed(Vat12), Paid(), PrintingTarget.Kiosk, "cashreceipt").Success);
                Assert.Equal(new[] { "1.prn", "2.prn" }, Directory.GetFiles(_queue, "*.prn").Select(Path.GetFileName).OrderBy(f => f));

                // An empty terminal receipt fails. A queue name that has no folder fails as well.
                Assert.False(printer.PrintTransactionReceipt(Paid("")).Success);
                _kiosk.KioskPrinterSettings.PrinterQueueName = _queue + "-not-installed";
                Assert.False(printer.PrintReceipt(Order(), Placed(Vat12), Paid(), PrintingTarget.Kiosk, "cashreceipt").Success);
            }
        }

        [Fact]
        public void Spooler_CutsFullyWhenOverridden_AndRefusesAnOrderWithoutVatOrTemplate()
        {
            // Full overrides the partial cut that order receipts otherwise end with, so the last
            // four bytes must be FullCut.
            _kiosk.KioskPrinterSettings.PaperCutOverride = "Full";
            using (var printer = Spooler())
            {
                Assert.True(printer.PrintReceipt(Order(), Placed(Vat12), Paid(), PrintingTarget.Kiosk, "cashreceipt").Success);
                Assert.Equal(FullCut, Printed(1).Skip(Printed(1).Length - 4));

                Assert.Throws<Exception>(() => printer.PrintReceipt(Order(), Placed(), Paid(), PrintingTarget.Kiosk, "cashreceipt"));
                // These kiosk settings name no restaurant printer, so printing for the restaurant
                // throws ArgumentNullException.
                Assert.Throws<ArgumentNullException>(() => printer.PrintReceipt(Order(), Placed(Vat12), Paid(), PrintingTarget.Restaurant, "cashreceipt"));
            }
        }

        /// <summary>
        /// Builds its handler with no connector and no cancellation token, on a queue under the
        /// base directory. It runs only inside WithAppSetting, so the override setting is in place
        /// while it prints.
        /// </summary>
        private static void PrintWithReceiptDataOverride()
        {
            var queue = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "override-queue");
            var kiosk = new DesiredKioskSettings { PrintingRegion = "sweden", CultureCode = "sv-SE",
                KioskPrinterSettings = new DesiredKioskSettings.PrinterSettings { PrinterQueueName = queue } };
            using (var printer = new WindowsPrintSpoolerPrintingHandler(null, null, kiosk, typeof(PrintingHandlersTests).Assembly, kiosk.KioskPrinterSettings))
                Assert.True(printer.PrintReceipt(Order(), Placed(Vat12), Paid(), PrintingTarget.Kiosk, "cashreceipt").Success);
        }

        [Fact]
        public void Spooler_SendsTheReceiptDataOverrideInsteadOfTheReceipt()
        {
            var queue = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "override-queue")).FullName;
            try
            {
                // The setting is a hex string. The printed job must hold exactly those four bytes
                // and nothing of the receipt.
                PaymentHandlersTests.WithAppSetting("TORMEVEL.ReceiptDataOverride", "1B 40 41 0A", PrintWithReceiptDataOverride);
                Assert.Equal(new byte[] { 0x1B, 0x40, 0x41, 0x0A }, File.ReadAllBytes(Path.Combine(queue, "printed", "1.prn")));
            }
            finally
            {
                // Removes the queue folder even when the assertion fails.
                Directory.Delete(queue, true);
            }
        }

        [Fact]
        public void Transform_WritesTheTextInTheEncoding_AndEachCutAsThePrinterFamilysCommand()
        {
            // The cut markers are matched without regard to case. The text between them is
            // encoded, and the output starts with Initialize.
            const string text = "Kvitto Ä\n[Paper-cut:partial]Kök\n[Paper-cut:FULL]";

            var escPos = Initialize.Concat(Ibm437.GetBytes("Kvitto Ä\n")).Concat(PartialCut).Concat(Ibm437.GetBytes("Kök\n")).Concat(FullCut);
            Assert.Equal(escPos, PrinterControlCodeTransformer.Transform("SNBC", source: text, encoding: Ibm437));
            // An empty family name gives the same bytes as the first family.
            Assert.Equal(escPos, PrinterControlCodeTransformer.Transform("", source: text, encoding: Ibm437));
            // This family turns partial and full cuts into its own three-byte commands.
            Assert.Equal(Initialize.Concat(Ibm437.GetBytes("Kvitto Ä\n")).Concat(new byte[] { 0x1B, 0x64, 3 }).Concat(Ibm437.GetBytes("Kök\n")).Concat(new byte[] { 0x1B, 0x64, 2 }),
                PrinterControlCodeTransformer.Transform("Star", source: text, encoding: Ibm437));
            // The chosen encoding is used as given: UTF-8 here yields UTF-8 bytes.
            Assert.Equal(Initialize.Concat(Encoding.UTF8.GetBytes("Ä")), PrinterControlCodeTransformer.Transform("Epson", source: "Ä", encoding: Encoding.UTF8));
        }
    }
}

/*
 * Sends kiosk receipts to a printing web service over a SOAP basic HTTP binding. Building a
 * handler opens the service client and then uploads a zip of XSL receipt templates. The templates
 * are read from the embedded resources of the assembly handed to Create, filtered by the kiosk's
 * printing region. Create must run first, because it sets the static assembly and namespace that
 * the template lookup reads, and those statics are shared by every instance. At print time the
 * handler either forwards a raw card transaction receipt, or builds an intermediate receipt from
 * the order and payment results with culture-specific labels and amounts converted from minor
 * currency units. Exceptions from print calls are logged and turned into a failed PrintResult,
 * while construction failures and unsupported receipt types throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using TORMEVEL.Contracts;
using TORMEVEL.OrderHandlers;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.PrintingHandlers;
using TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb;
using TORMEVEL.TransactionConnector;
using ZALDAFEN.Services.Core.Order.Receipts;
using ZALDAFEN.Services.Core.Tools.Extensions;
using Newtonsoft.Json;
using log4net;
using PrintResult = TORMEVEL.PrintingHandlers.PrintResult;

namespace TORMEVEL.Integrations.RENVIDEX
{
    /// <summary>
    /// Implements IPrintingHandler for one kiosk. Each instance holds one open service client, and
    /// Dispose closes it.
    /// </summary>
    public class RenvidexPrintingHandler : IPrintingHandler, IDisposable
    {
        /// <summary>
        /// Used when the configured timeout is exactly zero: two minutes and ten seconds.
        /// </summary>
        private readonly TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);
        private static readonly ILog Log = LogManager.GetLogger(typeof(RenvidexPrintingHandler));

        private TransactionSocketConnector _transactionSocketConnector;
        private TransactionCancellationToken _transactionCancellationToken;
        /// <summary>
        /// Supplies the supported receipt types, the store and kiosk ids, the culture code and the
        /// printing region. It also holds the JSON rows for the header, footer, end notes and
        /// customer info.
        /// </summary>
        private DesiredKioskSettings _kioskSettings;

        /// <summary>
        /// Opened in the constructor and kept for the instance's lifetime; every print call goes
        /// through it.
        /// </summary>
        private KioskPrinterWsClient _wsClient;
        /// <summary>
        /// Static, so the most recent Create call decides which assembly and namespace all
        /// instances use for template lookup. A constructor run before any Create sees both as
        /// null.
        /// </summary>
        private static Assembly _assembly;
        private static string _executingNameSpace;

        /// <summary>
        /// The order of steps matters: the client must exist before templates are pushed. A failure
        /// in either step is logged and rethrown, so no half-built handler reaches the caller.
        /// </summary>
        public RenvidexPrintingHandler(DesiredKioskSettings kioskSettings, RenvidexWSClientConfiguration clientConfiguration,
            TransactionSocketConnector transactionSocketConnector,
            TransactionCancellationToken transactionCancellationToken)
        {
            _transactionSocketConnector = transactionSocketConnector;
            _transactionCancellationToken = transactionCancellationToken;

            _kioskSettings = kioskSettings;

            try
            {
                _wsClient =
                    CreateKioskPrintingWsClient(clientConfiguration.ServerAddress, clientConfiguration.ServerPort,
                        clientConfiguration.Timeout);

                Log.Warn("RENVIDEX Connected to WS at: " + _wsClient.Endpoint.Address);
            }
            catch (Exception e)
            {
                Log.Error("RENVIDEX Failed to create WS client for " + clientConfiguration.ServerAddress + ":" +
                          clientConfiguration.ServerPort, e);
                // A bare throw keeps the original stack trace, and the caller sees the
                // construction fail.
                throw;
            }

            Log.Info("Getting templates for PrintingRegion: " + kioskSettings.PrintingRegion);
            // Returns null when no embedded resource matches the region; see
            // GetTemplatesZipArchive for how the region is cased.
            var templatesZip = GetTemplatesZipArchive(kioskSettings.PrintingRegion);

            // A missing archive is only logged here; the null is still passed to
            // UpdateReceiptTemplates below.
            if (templatesZip == null)
            {
                Log.Warn("No receipt printing templates matched the region: " + kioskSettings.PrintingRegion);
            }

            try
            {
                Log.Info("Updating templates for printer");

                // Templates are uploaded once per handler; no later method in this class sends
                // them again.
                _wsClient.UpdateReceiptTemplates(templatesZip);
            }
            catch (System.ServiceModel.FaultException e)
            {
                Log.Error("Updating templates faulted on kiosk with message:  " + e.Message);
                Log.Info("RENVIDEXPrintingHandler returns failure updating templates.");

                throw;
            }
            catch (Exception e)
            {
                Log.Error("Exception caught in RENVIDEX: " + e);
                Log.Info("RENVIDEXPrintingHandler returns failure updating templates.");

                throw;
            }
        }

        /// <summary>
        /// The endpoint is plain http to the given host and port, followed by the fixed path
        /// /KioskWebService/PrinterWeb/, over a default BasicHttpBinding.
        /// </summary>
        private KioskPrinterWsClient CreateKioskPrintingWsClient
        (
            string serverAddress,
            int serverPort,
            TimeSpan timeout
        )
        {
            var basicHttpBinding = new System.ServiceModel.BasicHttpBinding();
            var endpointAddress =
                new System.ServiceModel.EndpointAddress(
                    string.Format("http://{0}:{1}/KioskWebService/PrinterWeb/", serverAddress, serverPort));
            KioskPrinterWsClient client = new KioskPrinterWsClient(basicHttpBinding, endpointAddress);

            // A zero TimeSpan means no timeout was configured; any other value, however small, is
            // used as given.
            if (timeout.Equals(new TimeSpan(0, 0, 0)))
                timeout = this._defaultTimeout;

            // The timeout is set on the opened channel's OperationTimeout, which bounds each
            // service call rather than the open itself.
            client.Open();
            client.InnerChannel.OperationTimeout = timeout;

            return client;
        }

        /// <summary>
        /// Stores the assembly holding the embedded PrintingTemplates resources, and that
        /// assembly's root namespace, before constructing. The constructor at once reads both
        /// through GetTemplatesZipArchive.
        /// </summary>
        public static RenvidexPrintingHandler Create
        (
            DesiredKioskSettings kioskSettings,
            RenvidexWSClientConfiguration clientConfiguration,
            TransactionSocketConnector transactionSocketConnector,
            TransactionCancellationToken transactionCancellationToken,
            Assembly assembly,
            string executingNameSpace
        )
        {
            _assembly = assembly;
            _executingNameSpace = executingNameSpace;

            return new RenvidexPrintingHandler
            (
                kioskSettings,
                clientConfiguration,
                transactionSocketConnector,
                transactionCancellationToken
            );
        }

        /// <summary>
        /// Forwards the payment terminal's receipt text unchanged; nothing from the order is added.
        /// </summary>
        public PrintResult PrintTransactionReceipt(PaymentReservationResult paymentResult)
        {
            // Empty text is refused locally without calling the service.
            if (string.IsNullOrEmpty(paymentResult.TransactionReceipt))
            {
                Log.Error("TransactionReceipt is null or empty. No printing possible");
                return new PrintResult() {Success = false};
            }

            var receipt = new TransactionReceipt()
            {
                Content = paymentResult.TransactionReceipt
            };

            wsPrintingWeb.PrintResult printResult;
            try
            {
                printResult = _wsClient.PrintTransactionReceipt(receipt);
            }
            catch (System.ServiceModel.FaultException e)
            {
                Log.Error("Printing transaction receipt faulted on kiosk with message:  " + e.Message);
                Log.Info("RENVIDEXPrintingHandler returns printing failure.");

                return new PrintResult() {Success = false};
            }
            catch (Exception e)
            {
                Log.Error("Exception caught in RENVIDEX: " + e);
                Log.Info("RENVIDEXPrintingHandler returns printing failure.");

                return new PrintResult() {Success = false};
            }

            // The service's own result enum is checked after the call. Only FAILED counts as
            // failure; any other returned value is reported as success.
            if (printResult.Equals(wsPrintingWeb.PrintResult.FAILED))
            {
                Log.Info("RENVIDEXPrintingHandler printing printing failure.");
                return new PrintResult() {Success = false};
            }

            Log.Info("RENVIDEXPrintingHandler returns printing success.");
            return new PrintResult() {Success = true};
        }

        /// <summary>
        /// Builds the intermediate receipt and asks the service to render it with the template
        /// chosen by target and receipt type. Unlike the other failures, an unsupported receipt
        /// type throws instead of returning a failed result.
        /// </summary>
        public PrintResult PrintReceipt(PlaceOrderRequest placeOrderRequest, PlaceOrderResult placeOrderResult,
            PaymentReservationResult paymentResult, PrintingTarget target, string receiptType)
        {
            // A case-insensitive substring test on the whole setting string, with no splitting
            // into items. For example, the setting 'OrderConfirmation,CashReceipt' accepts
            // 'cashreceipt'.
            if (!_kioskSettings.SupportedReceiptTypes.ToLower().Contains(receiptType.ToLower()))
            {
                Log.Error(
                    $"ReceiptType '{receiptType}' not supported by kiosk. Supported types are '{_kioskSettings.SupportedReceiptTypes}'.");
                throw new NotSupportedException(
                    $"ReceiptType '{receiptType}' not supported by kiosk. Supported types are '{_kioskSettings.SupportedReceiptTypes}'.");
            }

            // Any target other than the two handled cases keeps the kiosk printer.
            var localTarget = ReceiptTarget.KioskPrinter;
            switch (target)
            {
                case PrintingTarget.KioskReceiptPrint:
                    localTarget = ReceiptTarget.KioskPrinter;
                    break;
                case PrintingTarget.KitchenTicketPrint:
                    localTarget = ReceiptTarget.RestaurantPrinter;
                    break;
            }

            IntermediateReceipt intermediateReceipt;
            try
            {
                // Any exception while building becomes a failed result here, such as missing VAT
                // data, an auth time in the wrong form or a non-numeric check number.
                intermediateReceipt = this.GetIntermediateReceipt(placeOrderRequest, placeOrderResult, paymentResult);
            }
            catch (Exception e)
            {
                Log.Error("Printing failed. Exception: " + e.Message);

                return new PrintResult() {Success = false};
            }

            // A string that passes the check above but matches neither case falls back to
            // CashReceipt.
            var localReceiptType = ReceiptType.CashReceipt;
            switch (receiptType.ToLower())
            {
                case "orderconfirmation":
                    localReceiptType = ReceiptType.OrderConfirmation;
                    break;
                case "cashreceipt":
                    localReceiptType = ReceiptType.CashReceipt;
                    break;
            }

            try
            {
                // The call's return value is not read, so success here means only that no
                // exception was raised.
                this._wsClient.PrintReceipt(intermediateReceipt, _kioskSettings.StoreId, _kioskSettings.KioskId,
                    localTarget, localReceiptType);
            }
            catch (System.ServiceModel.FaultException e)
            {
                Log.Error("Printing faulted on kiosk with message:  " + e.Message);
                Log.Info("RENVIDEXPrintingHandler returns printing failure.");

                return new PrintResult() {Success = false};
            }
            catch (Exception e)
            {
                Log.Error("Exception caught in RENVIDEX: " + e);
                Log.Info("RENVIDEXPrintingHandler returns printing failure.");

                return new PrintResult() {Success = false};
            }


            Log.Info("RENVIDEXPrintingHandler returns printing success.");
            return new PrintResult() {Success = true};
        }

        #region Build receipt template

        /*
         *  Reads resources and copies them to a zip archive
         *  to be used when code is compiled as a .dll
         */

        public byte[] GetTemplatesZipArchive(string region)
        {
            // Title-casing turns 'sweden' into 'Sweden' to match the resource name segment.
            // ToTitleCase leaves all-capital words alone, so 'SWEDEN' stays as it is and matches
            // only a segment spelled that way.
            region = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(region);

            // dynamic lets the anonymous objects built in TemplateFromResource be read by property
            // name in TemplatesToZip.
            var templates = new List<dynamic>();
            
            // Reads from the static _assembly, which Create must have set before this runs.
            foreach (var resource in GetResources(_assembly, region))
            {
                var template = RenvidexPrintingHandler.TemplateFromResource(_assembly, RenvidexPrintingHandler._executingNameSpace,
                    region, resource);
                templates.Add(template);
            }

            // The list is never null at this point, so an empty list is the only case that returns
            // null.
            if (templates != null && templates.Count > 0)
            {
                return TemplatesToZip(templates);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Selects manifest resources whose name holds the region as a whole dot-separated segment
        /// and ends in xsl. For region Sweden,
        /// Ns.PrintingTemplates.Sweden.KioskPrinter.sv_SE.CashReceipt.xsl matches. The segment may
        /// sit anywhere in the name.
        /// </summary>
        private static IEnumerable<string> GetResources(Assembly assembly, string region)
        {
            const string fileEnd = "xsl";
            return assembly.GetManifestResourceNames().Where(str =>
                str.Contains("." + region + ".") && str.EndsWith(fileEnd));
        }

        /// <summary>
        /// Strips the namespace, the PrintingTemplates folder and the region prefix, then every
        /// '.xsl', leaving Target.culture.Type such as KioskPrinter.sv_SE.CashReceipt. A resource
        /// with a different prefix keeps its full name, which shifts the segments GetTemplateData
        /// reads.
        /// </summary>
        private static string FilterResourceName(string region, string executingNamespace, string resource)
        {
            return resource.Replace($"{executingNamespace}.PrintingTemplates.{region}.", "").Replace(".xsl", "");
        }

        /// <summary>
        /// Combines the three name segments with the resource text into an anonymous object. Its
        /// property names must match those TemplatesToZip reads through dynamic.
        /// </summary>
        private static dynamic TemplateFromResource(Assembly assembly, string executingNamespace, string region,
            string resource)
        {
            var filteredName = RenvidexPrintingHandler.FilterResourceName(region, executingNamespace, resource);
            var (receiptTarget, cultureCode, receiptType) = RenvidexPrintingHandler.GetTemplateData(filteredName);
            var templateString = RenvidexPrintingHandler.GetTemplateString(assembly, resource);

            Log.Debug(String.Format("CultureCode: {0}, receiptType: {1} receiptTarger {2}", cultureCode, receiptType,
                receiptTarget));

            return new
            {
                ReceiptTarget = receiptTarget,
                ReceiptType = receiptType,
                CultureCode = cultureCode,
                Template = templateString
            };
        }


        /// <summary>
        /// Each template becomes one entry at IntermediateReceiptTemplates\Target\culture\Type.xsl,
        /// for example IntermediateReceiptTemplates\KioskPrinter\sv-SE\CashReceipt.xsl. Templates
        /// lacking a culture or text are skipped.
        /// </summary>
        private static byte[] TemplatesToZip(List<dynamic> templates)
        {
            using (var zipArchiveStream = new MemoryStream())
            {
                // leaveOpen is true so the memory stream survives disposing the archive. The
                // archive must be disposed before ToArray, because disposal writes the zip's
                // central directory.
                using (var archive = new ZipArchive(zipArchiveStream, ZipArchiveMode.Create, true))
                {
                    foreach (var template in templates)
                    {
                        if (template.CultureCode != null && template.Template != null)
                        {
                            var file = archive.CreateEntry(
                                    "IntermediateReceiptTemplates\\" + template.ReceiptTarget + "\\" +
                                    template.CultureCode + "\\" + template.ReceiptType + ".xsl",
                                    CompressionLevel.Fastest)
                                .Open();

                            // Closing the writer closes the entry stream. Create mode requires
                            // that before the next CreateEntry, since only one entry may be open
                            // at a time.
                            var content = new StreamWriter(file);
                            content.Write(template.Template);
                            content.Flush();
                            content.Close();
                        }
                    }
                }


                // ToArray copies the whole buffer regardless of the stream's position.
                return zipArchiveStream.ToArray();
            }
        }

        /// <summary>
        /// Reads segment 0 as the target, segment 1 as the culture with underscores turned into
        /// hyphens (sv_SE becomes sv-SE), and segment 2 as the type. A failed enum parse leaves
        /// that enum's default value, and fewer than three segments throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static (ReceiptTarget receiptTarget, string cultureCode, ReceiptType receiptType) GetTemplateData(
            string resourceString)
        {
            var receiptData = resourceString.Split('.');

            ReceiptTarget.TryParse(receiptData[0], out ReceiptTarget receiptTarget);
            string cultureCode = receiptData[1].Replace("_", "-");
            ReceiptType.TryParse(receiptData[2], out ReceiptType receiptType);
            return (receiptTarget, cultureCode, receiptType);
        }

        /// <summary>
        /// The name passed in comes from GetManifestResourceNames, and the whole resource is read
        /// as one string.
        /// </summary>
        private static string GetTemplateString(Assembly assembly, string resource)
        {
            using (Stream templateStream = assembly.GetManifestResourceStream(resource))
            using (StreamReader reader = new StreamReader(templateStream))
            {
                return reader.ReadToEnd();
            }
        }

        #endregion

        #region Fill intermediate template

        /// <summary>
        /// Fills each text area with a placeholder row, then replaces it only when the matching
        /// ReceiptSettings entry is present. Each entry is a JSON array of strings, so ["Row
        /// one","Row two"] gives two rows. The Heading is fixed.
        /// </summary>
        private IntermediateReceipt GetIntermediateReceipt(PlaceOrderRequest placeOrderRequest,
            PlaceOrderResult placeOrderResult, PaymentReservationResult paymentResult)
        {
            IntermediateReceipt intermediateReceipt = new IntermediateReceipt()
            {
                Culture = _kioskSettings.CultureCode,
                Heading = "Kvitto",
                Header = new TextArea1(),
                Footer = new TextArea1(),
                CustomerInfo = new TextArea1(),
            };

            var headerTextRows = new List<string>()
            {
                "*** HEADER NOT CONFIGURED ***"
            };
            intermediateReceipt.Header.TextRows = headerTextRows.ToArray();

            // Deserializing replaces the placeholder entirely; the same pattern repeats for the
            // footer, end notes and customer info.
            if (_kioskSettings.ReceiptSettings != null && _kioskSettings.ReceiptSettings.Header != null)
                intermediateReceipt.Header.TextRows =
                    JsonConvert.DeserializeObject<string[]>(_kioskSettings.ReceiptSettings.Header).ToArray();

            var footerTextRows = new List<string>()
            {
                "*** FOOTER NOT CONFIGURED ***"
            };
            intermediateReceipt.Footer.TextRows = footerTextRows.ToArray();

            if (_kioskSettings.ReceiptSettings != null && _kioskSettings.ReceiptSettings.Footer != null)
                intermediateReceipt.Footer.TextRows =
                    JsonConvert.DeserializeObject<string[]>(_kioskSettings.ReceiptSettings.Footer).ToArray();

            intermediateReceipt.EndNotes = new TextArea1();
            intermediateReceipt.EndNotes.TextRows = new List<string>()
            {
                "*** ENDNOTES NOT CONFIGURED ***"
            }.ToArray();

            if (_kioskSettings.ReceiptSettings != null && _kioskSettings.ReceiptSettings.EndNotes != null)
                intermediateReceipt.EndNotes.TextRows =
                    JsonConvert.DeserializeObject<string[]>(_kioskSettings.ReceiptSettings.EndNotes).ToArray();

            var customerInfoTextRows = new List<string>()
            {
                "*** CUSTOMERINFO NOT CONFIGURED ***",
            };
            intermediateReceipt.CustomerInfo.TextRows = customerInfoTextRows.ToArray();

            if (_kioskSettings.ReceiptSettings != null && _kioskSettings.ReceiptSettings.CustomerInfo != null)
                intermediateReceipt.CustomerInfo.TextRows =
                    JsonConvert.DeserializeObject<string[]>(_kioskSettings.ReceiptSettings.CustomerInfo).ToArray();

            // Parsed case-insensitively; a missing or unknown menu type leaves the enum's default
            // value.
            OrderType.TryParse(placeOrderRequest?.order?.menuType, true, out OrderType orderType);
            // FillOrderInfo reads the first tax item, so at least one VAT entry is required. The
            // exception thrown here is caught in PrintReceipt.
            if (!(placeOrderResult?.OrderReceiptData?.TotalPrice?.Vat?.Any() ?? false))
                throw new Exception("Could not find any VAT information in the receipt data");

            // Takes the first non-null of the UI culture, the menu culture, the kiosk culture and
            // then sv-SE. The result picks the label set in FillOrderInfo.
            var cultureCode = placeOrderRequest.order.uICultureCode ?? placeOrderRequest.order.menuCultureCode ??
                _kioskSettings.CultureCode ?? "sv-SE";

            intermediateReceipt.OrderInfo = FillOrderInfo(placeOrderRequest, placeOrderResult, orderType, cultureCode);

            // Fields with a null Name carry only a value, while named ones pass the printed label.
            // PaymentAuthDateTime must be exactly fourteen digits in yyyyMMddHHmmss form, or
            // ParseExact throws.
            intermediateReceipt.PaymentInfo = new CardPaymentInfo()
            {
                Aid = new NamedString() {Name = "AID", Value = paymentResult?.Aid},
                CardIssuerName = new NamedString() {Name = null, Value = paymentResult?.CardIssuer},
                CardNumber =
                    new NamedString() {Name = null, Value = paymentResult?.MaskedCardNumber},
                ChargedAmount = new NamedDouble()
                    {Name = "Auth#", Value = Decimal.ToDouble(paymentResult.TotalAmount)},
                PaymentCompleted = new NamedDateTime()
                {
                    Name = null,
                    Value = DateTime.ParseExact(paymentResult?.PaymentAuthDateTime, "yyyyMMddHHmmss",
                        CultureInfo.InvariantCulture)
                },
                RefNumber = new NamedString() {Name = "REF", Value = paymentResult?.TransactionReference},
                SiteId = new NamedString() {Name = null, Value = paymentResult?.SiteId},
                Tcc = new NamedString() {Name = "TCC", Value = paymentResult?.Tcc},
                TerminalId = new NamedString() {Name = "TERM.ID", Value = paymentResult?.TerminalId},
                Tsi = new NamedString() {Name = "TSI", Value = paymentResult?.Tsi},
                Tvr = new NamedString() {Name = "TVR", Value = paymentResult?.Tvr},
                ResponseCode = new NamedString() {Name = "RESP", Value = paymentResult?.ResponseCode},
                VerificationMethod = new NamedString()
                {
                    Name = null,
                    Value = GenerateCardVerificationMethodString(paymentResult?.VerificationMethod,
                        paymentResult?.CardEntryMode)
                },
                StoreId = new NamedString()
                    {Name = "BUTIKSNR", Value = _kioskSettings.StoreId.ToString()}
            };


            return intermediateReceipt;
        }

        /// <summary>
        /// Chooses labels by culture. nb-NO and da-DK share identical labels, en-GB uses English
        /// ones and pl-PL Polish ones. Every other culture, sv-SE included, takes the final branch.
        /// All branches compute the same numbers.
        /// </summary>
        private OrderInfo FillOrderInfo(PlaceOrderRequest placeOrderRequest, PlaceOrderResult placeOrderResult,
            OrderType orderType, string cultureCode)
        {
            if (cultureCode.Equals("nb-NO", StringComparison.InvariantCultureIgnoreCase))
            {
                var taxItems = this.getTaxItemsFromPlaceOrderResult(
                    placeOrderResult, cultureCode, "Moms");
                // OrderCompleted is the local clock at build time with Kind set to Unspecified.
                // The dining text depends on menuType containing the lowercase substring 'eatin',
                // case-sensitively. CheckNumber must parse as an int, and TaxAmount and TaxRate
                // repeat the first VAT line.
                return new OrderInfo()
                {
                    OrderCompleted = System.DateTime.SpecifyKind(System.DateTime.Now, DateTimeKind.Unspecified),
                    DiningPreference = new NamedOrderType()
                    {
                        Name = null,
                        Value = (placeOrderRequest?.order?.menuType?.Contains("eatin") ?? false) ? "SPIS HER" : "TA MED",
                        Type = orderType
                    },
                    OrderNumber = new NamedInt()
                    {
                        Name = "Notanummer",
                        Value = Int32.Parse(placeOrderResult.CheckNumber)
                    },
                    TaxItems = taxItems,
                    TaxAmount = taxItems.First()?.TaxAmount,
                    TaxRate = taxItems.First()?.TaxRate,
                    NetAmount = new NamedDouble()
                    {
                        Name = "Netto",
                        Value = this.ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Net,
                            placeOrderResult.OrderReceiptData.CurrencyDecimalDigits)
                    },
                    OrderValue = new NamedDouble()
                    {
                        Name = "Subtotal",
                        Value = this.ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Gross,
                            placeOrderResult.OrderReceiptData.CurrencyDecimalDigits)
                    },
                    OrderItems = this.GetOrderReceiptData(placeOrderResult)
                };
            }
            else if (cultureCode.Equals("en-GB", StringComparison.InvariantCultureIgnoreCase))
            {
                var taxItems = this.getTaxItemsFromPlaceOrderResult(
                    placeOrderResult, cultureCode, "VAT");
                return new OrderInfo()
                {
                    OrderCompleted = System.DateTime.SpecifyKind(System.DateTime.Now, DateTimeKind.Unspecified),
                    DiningPreference = new NamedOrderType()
                    {
                        Name = null,
                        Value = (placeOrderRequest?.order?.menuType?.Contains("eatin") ?? false) ? "EAT IN" : "TAKE AWAY",
                        Type = orderType
                    },
                    OrderNumber = new NamedInt()
                    {
                        Name = "Check number",
                        Value = Int32.Parse(placeOrderResult.CheckNumber)
                    },
                    TaxItems = taxItems,
                    TaxAmount = taxItems.First()?.TaxAmount,
                    TaxRate = taxItems.First()?.TaxRate,
                    NetAmount = new NamedDouble()
                    {
                        Name = "Net",
                        Value = this.ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Net,
                            placeOrderResult.OrderReceiptData.CurrencyDecimalDigits)
                    },
                    OrderValue = new NamedDouble()
                    {
                        Name = "Subtotal",
                        Value = this.ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Gross,
                            placeOrderResult.OrderReceiptData.CurrencyDecimalDigits)
                    },
                    OrderItems = this.GetOrderReceiptData(placeOrderResult)
                };
            }
            else if (cultureCode.Equals("pl-PL", StringComparison.InvariantCultureIgnoreCase))
            {
                // This branch passes the same label for the VAT entries and the net amount.
                var taxItems = this.getTaxItemsFromPlaceOrderResult(
                    placeOrderResult, cultureCode, "ANVÄNDS EJ");
                return new OrderInfo()
                {
                    OrderCompleted = System.DateTime.SpecifyKind(System.DateTime.Now, DateTimeKind.Unspecified),
                    DiningPreference = new NamedOrderType()
                    {
                        Name = null,
                        Value = (placeOrderRequest?.order?.menuType?.Contains("eatin") ?? false)
                            ? "NA MIEJSCU"
                            : "NA WYNOS",
                        Type = orderType
                    },
                    OrderNumber = new NamedInt()
                    {
                        Name = "Numer Zamowiena",
                        Value = Int32.Parse(placeOrderResult.CheckNumber)
                    },
                    TaxItems = taxItems,
                    TaxAmount = taxItems.First()?.TaxAmount,
                    TaxRate = taxItems.First()?.TaxRate,
                    NetAmount = new NamedDouble()
                    {
                        Name = "ANVÄNDS EJ",
                        Value = this.ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Net,
                            placeOrderResult.OrderReceiptData.CurrencyDecimalDigits)
                    },
                    OrderValue = new NamedDouble()
                    {
                        Name = "Sprzedaz PLN",
                        Value = this.ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Gross,
                            placeOrderResult.OrderReceiptData.CurrencyDecimalDigits)
                    },
                    OrderItems = this.GetOrderReceiptData(placeOrderResult)
                };
            }
            else if (cultureCode.Equals("da-DK", StringComparison.InvariantCultureIgnoreCase))
            {
                var taxItems = this.getTaxItemsFromPlaceOrderResult(
                    placeOrderResult, cultureCode, "Moms");
                return new OrderInfo()
                {
                    OrderCompleted = System.DateTime.SpecifyKind(System.DateTime.Now, DateTimeKind.Unspecified),
                    DiningPreference = new NamedOrderType()
                    {
                        Name = null,
                        Value = (placeOrderRequest?.order?.menuType?.Contains("eatin") ?? false) ? "SPIS HER" : "TA MED",
                        Type = orderType
                    },
                    OrderNumber = new NamedInt()
                    {
                        Name = "Notanummer",
                        Value = Int32.Parse(placeOrderResult.CheckNumber)
                    },
                    TaxItems = taxItems,
                    TaxAmount = taxItems.First()?.TaxAmount,
                    TaxRate = taxItems.First()?.TaxRate,
                    NetAmount = new NamedDouble()
                    {
                        Name = "Netto",
                        Value = this.ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Net,
                            placeOrderResult.OrderReceiptData.CurrencyDecimalDigits)
                    },
                    OrderValue = new NamedDouble()
                    {
                        Name = "Subtotal",
                        Value = this.ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Gross,
                            placeOrderResult.OrderReceiptData.CurrencyDecimalDigits)
                    },
                    OrderItems = this.GetOrderReceiptData(placeOrderResult)
                };
            }
            else // Fallback Swedish
            {
                // Reached for sv-SE and for any culture not matched above.
                var taxItems = this.getTaxItemsFromPlaceOrderResult(
                    placeOrderResult, cultureCode, "Moms");
                return new OrderInfo()
                {
                    OrderCompleted = System.DateTime.SpecifyKind(System.DateTime.Now, DateTimeKind.Unspecified),
                    DiningPreference = new NamedOrderType()
                    {
                        Name = null,
                        Value = (placeOrderRequest?.order?.menuType?.Contains("eatin") ?? false) ? "ÄTA HÄR" : "TA MED",
                        Type = orderType
                    },
                    OrderNumber = new NamedInt()
                    {
                        Name = "Notanummer",
                        Value = Int32.Parse(placeOrderResult.CheckNumber)
                    },
                    TaxItems = taxItems,
                    TaxAmount = taxItems.First()?.TaxAmount,
                    TaxRate = taxItems.First()?.TaxRate,
                    NetAmount = new NamedDouble()
                    {
                        Name = "Netto",
                        Value = this.ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Net,
                            placeOrderResult.OrderReceiptData.CurrencyDecimalDigits)
                    },
                    OrderValue = new NamedDouble()
                    {
                        Name = "Subtotal",
                        Value = this.ToDoubleInCurrencyMainUnit(placeOrderResult.OrderReceiptData.TotalPrice.Gross,
                            placeOrderResult.OrderReceiptData.CurrencyDecimalDigits)
                    },
                    OrderItems = this.GetOrderReceiptData(placeOrderResult)
                };
            }
        }

        /// <summary>
        /// Builds one TaxItem per VAT entry, in order, with both values labelled with the given
        /// word. The amount is converted from minor units. The rate comes from the VatType text:
        /// '12%' is trimmed to '12', parsed and divided by 100 to give 0.12.
        /// </summary>
        private TaxItem[] getTaxItemsFromPlaceOrderResult(PlaceOrderResult placeOrderResult, string receiptCulture,
            string vatInThisLanguage)
        {
            var taxItems = new List<TaxItem>();

            foreach (var vatItem in placeOrderResult.OrderReceiptData.TotalPrice.Vat)
            {
                var vatAmount = this.ToDoubleInCurrencyMainUnit(vatItem.Amount,
                    placeOrderResult.OrderReceiptData.CurrencyDecimalDigits);
                var styles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                                                            | NumberStyles.AllowLeadingSign
                                                            | NumberStyles.AllowTrailingSign
                                                            | NumberStyles.AllowDecimalPoint |
                                                            NumberStyles.AllowThousands
                                                            | NumberStyles.AllowCurrencySymbol;

                // en-GB rules make '.' the decimal separator and ',' the thousands separator
                // whatever the receipt culture, so '12.5%' parses as 12.5.
                var uk = CultureInfo.CreateSpecificCulture("en-GB");

                // A VatType that is null or fails to parse leaves the rate at 0.
                double.TryParse(vatItem.VatType?.Trim(new[] {'%'}), styles, uk, out var vatPercentage);
                taxItems.Add(new TaxItem()
                {
                    TaxAmount = new NamedDouble()
                    {
                        Name = vatInThisLanguage, 
                        Value = vatAmount
                    },
                    TaxRate = new NamedDouble()
                        {Name = vatInThisLanguage, Value = vatPercentage / 100}
                });
            }

            return taxItems.ToArray();
        }

        /// <summary>
        /// A null amount counts as 0.0. Otherwise the division is done in decimal before the final
        /// double: 12345 with 2 digits gives 123.45, and with 0 digits gives 12345.
        /// </summary>
        private double ToDoubleInCurrencyMainUnit(long? amountInLowestMonetaryUnit, int currencyDecimalDigits)
        {
            if (!amountInLowestMonetaryUnit.HasValue)
            {
                return 0.0;
            }

            return (double) ((decimal) amountInLowestMonetaryUnit.Value / (decimal) Math.Pow(10, currencyDecimalDigits));
        }

        private string GenerateCardVerificationMethodString(string verificationMethod, string cardEntryMode)
        {
            // The entry-mode text is '-' for null or empty input, 'ContactLess' only for that
            // exact spelling, and empty for anything else.
            var entryMode = (!string.IsNullOrEmpty(cardEntryMode)) ? ((cardEntryMode.Equals("ContactLess")) ? "ContactLess" : "") : "-";

            // For Pin the result is 'ContactLess/Personlig kod', '-/Personlig kod', or just
            // 'Personlig kod' when the entry mode is empty. NoCvmRequired returns the entry-mode
            // text alone. Any other method, null included, is logged and printed raw, for example
            // 'Chip/Signature'.
            switch (verificationMethod)
            {
                case "Pin":
                    return entryMode + ((entryMode.Length > 0) ? "/" : "") + "Personlig kod";
                case "NoCvmRequired":
                    return entryMode ?? "";
                default:
                    RenvidexPrintingHandler.Log.Error("Unknown result for verificationMethod == " + verificationMethod +
                                                 ", and cardEntryMode == " + cardEntryMode);
                    return cardEntryMode + "/" + verificationMethod;
            }
        }

        /// <summary>
        /// Top-level lines become items with quantity 1 when none is given, and with their gross
        /// price in main units. Their nested lines are flattened through FlattenRecursively into
        /// one sub-item list. No order lines gives an empty array, and a line without children gets
        /// null SubItems.
        /// </summary>
        private OrderItem1[] GetOrderReceiptData(PlaceOrderResult placeOrderResult)
        {
            var orderItems = placeOrderResult.OrderReceiptData?.OrderLines?
                    .Select(line => new OrderItem1()
                    {
                        Quantity = line.Quantity ?? 1,
                        Name = line.Title,
                        Value = ToDoubleInCurrencyMainUnit(line?.LinePrice?.Gross,
                            placeOrderResult.OrderReceiptData.CurrencyDecimalDigits),
                        SubItems = line.OrderLines?
                            .FlattenRecursively(l => l.OrderLines ?? Enumerable.Empty<OrderReceiptOrderLine>())
                            .Select(l => ConvertSubItem(l, placeOrderResult.OrderReceiptData.CurrencyDecimalDigits))
                            .ToArray()
                    })
                    .ToArray()
                ?? new OrderItem1[0];

            return orderItems;
        }

        /// <summary>
        /// Added ingredients get a '+' prefix and excluded ones a '-', so Exclude 'Onion' prints
        /// '-Onion'. Other display types print the title alone. A null line yields an empty name, a
        /// null quantity and a value of 0.
        /// </summary>
        private OrderSubItem1 ConvertSubItem(OrderReceiptOrderLine line, int currencyDecimalDigits)
        {
            string name = "";
            switch (line?.DisplayType)
            {
                case OrderReceiptOrderLineDisplayType.Add:
                    name = "+" + line.Title;
                    break;
                case OrderReceiptOrderLineDisplayType.Exclude:
                    name = "-" + line.Title;
                    break;
                default:
                    if (line != null)
                        name = line.Title;
                    break;
            }

            return new OrderSubItem1()
            {
                Name = name,
                Quantity = line?.Quantity,
                ItemValue = ToDoubleInCurrencyMainUnit(line?.LinePrice?.Gross, currencyDecimalDigits)
            };
        }

        /// <summary>
        /// Closes the channel opened by CreateKioskPrintingWsClient.
        /// </summary>
        public void Dispose()
        {
            _wsClient?.Close();
        }

        #endregion
    }
}

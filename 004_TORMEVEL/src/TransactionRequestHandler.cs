/*
 * Runs one kiosk purchase from an HTTP request. It reads the order reference from the query and
 * the order from the JSON body, then builds a payment handler for the first configured payment
 * method and a printing handler for each of the two printers. With those it reserves the amount,
 * places the order, and then either voids the payment or confirms it and prints the receipts. A
 * per-request TransactionCancellationToken is kept in a field so Abort and CanBeCancelled can
 * reach the running purchase; it is cleared and disposed when the request ends. Progress and
 * failures go out as socket events, while the HTTP result is only OK, BadRequest or
 * InternalServerError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Orders;
using TORMEVEL.Exceptions;
using TORMEVEL.Integrations.Adyen;
using TORMEVEL.Integrations.Nets;
using TORMEVEL.Integrations.Planet;
using TORMEVEL.Integrations.RENVIDEX;
using TORMEVEL.Integrations.WestPay;
using TORMEVEL.OrderHandlers;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.PaymentHandlers.ChipDNA;
using TORMEVEL.PrintingHandlers;
using TORMEVEL.PrintingPolicies;
using TORMEVEL.Services;
using TORMEVEL.TransactionConnector;
using log4net;
using Microsoft.ApplicationInsights;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZALDAFEN.Services.Core.Order.Receipts;
using Net = WebSocketSharp.Net;

namespace TORMEVEL
{
    /// <summary>
    /// Runs one purchase of the kiosk GUI (POST /transaction/do?refnr=...): pays with the kiosk's payment method,
    /// places the order, voids the payment when the order fails, confirms it when the order is placed and prints the
    /// receipts. Each step is reported over the /transaction socket; the returned status code carries no details.
    /// </summary>
    public class TransactionRequestHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TransactionRequestHandler));
        /// <summary>
        /// Shared by all instances; used here only to send the kiosk maintenance message when a
        /// receipt print fails with the ForceClosedKiosk cause.
        /// </summary>
        private static readonly TelemetryClient _telemetryClient = new TelemetryClient();

        /// <summary>
        /// The ChipDNA client always talks to a server on the loopback address at this fixed port;
        /// only the terminal id comes from ChipDnaSettings.
        /// </summary>
        private const string ChipDnaServerAddress = "127.0.0.1";
        private const int ChipDnaServerPort = 1869;

        private readonly IOrderHandler _orderHandler;
        private readonly string _deviceId;
        private readonly List<Monitor.IMonitor> _monitors;
        /// <summary>
        /// Set once a request has passed validation and reset to null in that request's finally
        /// block, so it is null between purchases.
        /// </summary>
        private TransactionCancellationToken _transactionCancellationToken;

        public TransactionRequestHandler(IOrderHandler orderHandler, string deviceId, List<Monitor.IMonitor> monitors)
        {
            _orderHandler = orderHandler;
            _deviceId = deviceId;
            _monitors = monitors;
        }

        /// <summary>
        /// True while a purchase runs and its payment has not passed the point of no return.
        /// </summary>
        public bool CanBeCancelled => _transactionCancellationToken != null && !_transactionCancellationToken.HasPassedThePointOfNoReturn;

        /// <summary>
        /// Returns false when no purchase is running; otherwise returns whatever the token's Abort
        /// reports.
        /// </summary>
        public bool Abort() => _transactionCancellationToken?.Abort() ?? false;

        /// <summary>
        /// Returns BadRequest before any payment starts when the reference is missing, the body is
        /// not a JSON object, the order or receipt type is missing, or the receipt type is not
        /// listed in SupportedReceiptTypes.
        /// </summary>
        public async Task<Net.HttpStatusCode> HandleRequest(Net.HttpListenerRequest req, Net.HttpListenerResponse res,
            TransactionSocketConnector transactionSocketConnector, List<paymentMethod> paymentMethods,
            DesiredKioskSettings kioskSettings, DesiredRenvidexSettings renvidexSettings, ChipDnaSettings chipDnaSettings,
            DesiredAdyenSettings adyenSettings, DesiredPlanetSettings planetSettings, DesiredWestPaySettings westPaySettings,
            DesiredNetsSettings netsSettings)
        {
            var queryParameters = Helpers.ParseQueryString(new UriBuilder(req.Url).Query);
            // refnr wins when both are given, so "?refnr=A1&reference=B2" uses "A1".
            var orderReference = queryParameters["refnr"] ?? queryParameters["reference"];
            if (string.IsNullOrWhiteSpace(orderReference))
            {
                Log.Error("Transaction request without an order reference (refnr or reference)");
                return Net.HttpStatusCode.BadRequest;
            }

            PlaceOrderRequest placeOrderRequest;
            string productsJson;
            try
            {
                // The basket holds the GUI's menu items as they are; they go on to the order unchanged.
                var body = JObject.Parse(Helpers.GetRequestPostData(req) ?? "");
                var order = body["order"] as JObject;
                // Compact JSON of the basket, or null when either the order or its basket is
                // absent.
                productsJson = order?["basket"]?.ToString(Formatting.None);
                // Removed before ToObject so the typed request never tries to bind the basket; the
                // string above is the only copy that travels on.
                order?.Remove("basket");
                placeOrderRequest = body.ToObject<PlaceOrderRequest>();
            }
            catch (JsonException ex)
            {
                Log.Error($"Transaction request for order '{orderReference}' has no valid order", ex);
                return Net.HttpStatusCode.BadRequest;
            }

            // The settings list is split on commas without trimming and compared with the
            // lowercased receipt type, so "email,print" accepts "Print", but "email, print" only
            // accepts "email" and " print".
            if (placeOrderRequest.order == null || placeOrderRequest.ReceiptType == null ||
                !kioskSettings.SupportedReceiptTypes.Split(',').Contains(placeOrderRequest.ReceiptType.ToLower()))
            {
                Log.Error($"Transaction request for order '{orderReference}' has no order or an unsupported receipt type '{placeOrderRequest.ReceiptType}'");
                return Net.HttpStatusCode.BadRequest;
            }

            // Created only after validation, so a rejected request never makes CanBeCancelled
            // true.
            _transactionCancellationToken = new TransactionCancellationToken();
            paymentMethod paymentMethod;
            lock (paymentMethods) // Program updates them as the settings change
                paymentMethod = paymentMethods.First();
            // Announces the method chosen here; CreatePaymentHandler takes the first list entry
            // again under its own lock.
            transactionSocketConnector.Send(TransactionEventFactory.CreatePaymentMethodSelectedEvent(paymentMethod.id, paymentMethod.type, paymentMethod.eventContract));

            // Declared outside the try so the finally block can dispose whichever handlers were
            // created before a failure; a printing handler is also null when its printer is
            // "Disabled".
            IPaymentHandler paymentHandler = null;
            IPrintingHandler kioskPrintingHandler = null;
            IPrintingHandler restaurantPrintingHandler = null;
            try
            {
                // An unknown payment method id throws NotSupportedException, which ends in the
                // generic error below.
                paymentHandler = CreatePaymentHandler(transactionSocketConnector, orderReference, _transactionCancellationToken, paymentMethods,
                    kioskSettings, renvidexSettings, chipDnaSettings, adyenSettings, planetSettings, westPaySettings, netsSettings);
                kioskPrintingHandler = CreatePrintingHandler(kioskSettings.PrinterName, kioskSettings.KioskPrinterSettings,
                    transactionSocketConnector, kioskSettings, renvidexSettings);
                restaurantPrintingHandler = CreatePrintingHandler(kioskSettings.RestaurantPrinterName, kioskSettings.RestaurantPrinterSettings,
                    transactionSocketConnector, kioskSettings, renvidexSettings);

                // A null result means the failure was already reported over the socket, so nothing
                // more is sent here.
                var paymentResult = await ReservePayment(paymentHandler, kioskPrintingHandler, placeOrderRequest, orderReference, transactionSocketConnector);
                if (paymentResult == null)
                {
                    return Net.HttpStatusCode.InternalServerError;
                }

                // Marked before the cancellation check, so CanBeCancelled turns false first and
                // the check below sees any abort that was requested up to this point.
                _transactionCancellationToken.PointOfNoReturnHasPassed();
                if (_transactionCancellationToken.Token.IsCancellationRequested)
                {
                    // Aborted while the terminal reserved the amount, which it could not be stopped from: give it back.
                    Log.Info($"Payment of order '{orderReference}' was aborted after its reservation; voiding it");
                    transactionSocketConnector.Send(TransactionErrorFactory.CreateUserRequestedTransactionAbortError());
                    // If this void throws, the outer catch also sends a generic error after the
                    // abort error.
                    await paymentHandler.VoidPayment(paymentResult.TransactionToken, paymentResult.PaymentAuthDateTime, paymentResult.TotalAmount);
                    return Net.HttpStatusCode.InternalServerError;
                }

                // Currency falls back to the kiosk's setting when the order gives none;
                // ProductsJson is the untouched basket string taken from the body.
                var placeOrderBlob = new PlaceOrderBlob
                {
                    OrderReference = orderReference,
                    KioskDeviceId = _deviceId,
                    StoreId = kioskSettings.StoreId,
                    CreatedDate = DateTimeOffset.Now,
                    Class = placeOrderRequest.order.menuType,
                    ProductsJson = productsJson,
                    UICultureCode = placeOrderRequest.order.uICultureCode,
                    MenuCultureCode = placeOrderRequest.order.menuCultureCode,
                    PaymentDetails = new PlaceOrderBlob.PaymentDetailsBlob
                    {
                        Amount = paymentResult.TotalAmount,
                        MaskedCardNumber = paymentResult.MaskedCardNumber,
                        CardIssuer = paymentResult.CardIssuer,
                        ExpiryDate = paymentResult.ExpiryDate,
                        PaymentAuthDateTime = paymentResult.PaymentAuthDateTime,
                        Currency = placeOrderRequest.order.currency ?? kioskSettings.Currency,
                        TransactionReference = paymentResult.TransactionReference
                    }
                };

                PlaceOrderResult placeOrderResult = null;
                // PlaceOrder exceptions are caught here rather than in the outer catch, so a
                // failed placement still voids the reserved payment instead of leaving it held.
                try
                {
                    placeOrderResult = await _orderHandler.PlaceOrder(orderReference, placeOrderBlob);
                }
                catch (Exception ex)
                {
                    Log.Error($"Placing order '{orderReference}' failed", ex);
                }

                if (placeOrderResult == null || !placeOrderResult.WasOrderPlacedSuccessfully)
                {
                    transactionSocketConnector.Send(TransactionErrorFactory.CreateOrderPlacementFailedError());
                    try
                    {
                        // Reverses the reservation; if it fails, the catch prints a zero receipt
                        // so the customer has a record of the payment.
                        await paymentHandler.VoidPayment(paymentResult.TransactionToken, paymentResult.PaymentAuthDateTime, paymentResult.TotalAmount);
                        Log.Info($"Payment of order '{orderReference}' voided after the order failed");
                    }
                    catch (Exception ex)
                    {
                        // The customer has paid for an order that does not exist: print a zero receipt, with zero totals.
                        Log.Error($"Voiding the payment of order '{orderReference}' failed", ex);
                        var zeroReceiptData = new OrderReceiptData
                        {
                            TotalPrice = new OrderReceiptMultipleOrderLinePrice { Vat = new[] { new OrderReceiptVat() } },
                            OrderLines = new OrderReceiptOrderLine[0],
                            CurrencyIsoCode = placeOrderBlob.PaymentDetails.Currency
                        };
                        // Check number "0" with WasOrderPlacedSuccessfully false marks this as a
                        // receipt for an order that was never placed; a printing exception here
                        // reaches the outer catch and sends the generic error.
                        new DefaultPrintingPolicy().ProcessPrinting(orderReference, kioskPrintingHandler, restaurantPrintingHandler, placeOrderRequest,
                            new PlaceOrderResult { CheckNumber = "0", WasOrderPlacedSuccessfully = false, OrderReceiptData = zeroReceiptData },
                            paymentResult, placeOrderRequest.ReceiptType, transactionSocketConnector);
                    }

                    // Returned whether or not the void succeeded; the socket errors already tell
                    // the GUI which case occurred.
                    return Net.HttpStatusCode.InternalServerError;
                }

                transactionSocketConnector.Send(TransactionEventFactory.CreateOrderPlacementCompletedEvent(placeOrderResult.CheckNumber));
                // Runs only after the order is placed; an exception here reaches the outer catch,
                // so no receipts are printed even though the order exists.
                await paymentHandler.ConfirmPayment();

                // Only PrintingFailedException is handled, and the purchase still completes with
                // OK because payment and order are final; any other exception from printing goes
                // to the outer catch.
                try
                {
                    new DefaultPrintingPolicy().ProcessPrinting(orderReference, kioskPrintingHandler, restaurantPrintingHandler, placeOrderRequest,
                        placeOrderResult, paymentResult, placeOrderRequest.ReceiptType, transactionSocketConnector);
                }
                catch (PrintingFailedException ex)
                {
                    Log.Error($"Printing the receipt of order '{orderReference}' failed", ex);
                    // Only an inner exception whose message is exactly ForceClosedKiosk sends the
                    // maintenance open-or-close message with true; other print failures are only
                    // logged.
                    if (ex.InnerException?.Message == "ForceClosedKiosk")
                    {
                        await TormevelMaintenance.SendMessageToOpenOrCloseKiosk(_telemetryClient, true);
                    }
                }

                transactionSocketConnector.Send(TransactionEventFactory.CreateTransactionCompletedEvent());
                return Net.HttpStatusCode.OK;
            }
            catch (Exception ex)
            {
                // Catches any failure after the token was created that the steps above do not
                // handle, such as handler creation, voiding after an abort, or confirming.
                Log.Error($"Transaction of order '{orderReference}' failed", ex);
                transactionSocketConnector.Send(TransactionErrorFactory.CreateGenericErrorError());
                return Net.HttpStatusCode.InternalServerError;
            }
            finally
            {
                paymentHandler?.Dispose();
                kioskPrintingHandler?.Dispose();
                restaurantPrintingHandler?.Dispose();
                // The field is cleared before the token is disposed, so Abort and CanBeCancelled
                // find null rather than a disposed token.
                var token = _transactionCancellationToken;
                _transactionCancellationToken = null;
                token.Dispose();
            }
        }

        /// <summary>
        /// Reserves the amount with the terminal monitors paused; null when the payment was aborted or not approved,
        /// which is reported over the socket.
        /// </summary>
        private async Task<PaymentReservationResult> ReservePayment(IPaymentHandler paymentHandler, IPrintingHandler kioskPrintingHandler,
            PlaceOrderRequest placeOrderRequest, string orderReference, TransactionSocketConnector transactionSocketConnector)
        {
            // Only WestPay and Nets terminal monitors are paused, one after another, and they are
            // resumed in the finally block whatever the reservation outcome.
            var terminalMonitors = _monitors.Where(m => m is WestPayTerminalMonitor || m is NetsTerminalMonitor).ToList();
            foreach (var monitor in terminalMonitors)
            {
                await monitor.Pause();
            }

            try
            {
                // Sends the order's amount and its menu type; the handler may throw one of the
                // exceptions below or return the reservation.
                return await paymentHandler.ReservePayment(new PaymentRequestData(placeOrderRequest.order.amount)
                {
                    menuType = placeOrderRequest.order.menuType
                });
            }
            catch (OperationCanceledException)
            {
                Log.Info($"Payment of order '{orderReference}' was aborted");
                transactionSocketConnector.Send(TransactionErrorFactory.CreateUserRequestedTransactionAbortError());
            }
            catch (TransactionNotApprovedException ex)
            {
                Log.Warn($"Payment of order '{orderReference}' was not approved: {ex.TransactionResult} {ex.TransactionError}");
                OnPaymentFailed(ex.TransactionPaymentResult, kioskPrintingHandler, transactionSocketConnector);
            }
            catch (TransactionCanceledException ex)
            {
                Log.Warn($"Payment of order '{orderReference}' was canceled: {ex.TransactionResult} {ex.TransactionError}");
                OnPaymentFailed(ex.TransactionPaymentResult, kioskPrintingHandler, transactionSocketConnector);
            }
            finally
            {
                foreach (var monitor in terminalMonitors)
                {
                    await monitor.Resume();
                }
            }

            // Reached only after one of the catches above, so null always means the failure was
            // already reported.
            return null;
        }

        /// <summary>
        /// Reports a failed payment and prints the terminal's receipt of it, when it gave one, on the kiosk printer.
        /// </summary>
        private static void OnPaymentFailed(PaymentReservationResult paymentResult, IPrintingHandler kioskPrintingHandler,
            TransactionSocketConnector transactionSocketConnector)
        {
            // Sent first, so the GUI learns of the failure even when no receipt follows.
            transactionSocketConnector.Send(TransactionErrorFactory.CreatePaymentReservationFailedError());
            // A missing result or an empty receipt ends here, without any receipt printing events.
            if (string.IsNullOrEmpty(paymentResult?.TransactionReceipt))
            {
                return;
            }

            transactionSocketConnector.Send(TransactionEventFactory.CreateFailedTransactionReceiptPrintingStartedEvent());
            var printed = false;
            try
            {
                // A disabled kiosk printer (null handler) counts as not printed. Exceptions are
                // logged and swallowed so the reservation failure still returns null rather than a
                // generic error.
                printed = kioskPrintingHandler?.PrintTransactionReceipt(paymentResult).Success ?? false;
            }
            catch (Exception ex)
            {
                Log.Error("Printing the receipt of the failed payment failed", ex);
            }

            transactionSocketConnector.Send(printed
                ? TransactionEventFactory.CreateFailedTransactionReceiptPrintingCompletedEvent()
                : TransactionEventFactory.CreateFailedTransactionReceiptPrintingFailedEvent());
        }

        /// <summary>
        /// The payment handler of the kiosk's payment method (Program gives one), for one order.
        /// </summary>
        public IPaymentHandler CreatePaymentHandler(TransactionSocketConnector transactionSocketConnector, string orderReference,
            TransactionCancellationToken transactionCancellationToken, List<paymentMethod> paymentMethods,
            DesiredKioskSettings kioskSettings, DesiredRenvidexSettings renvidexSettings, ChipDnaSettings chipDnaSettings,
            DesiredAdyenSettings adyenSettings, DesiredPlanetSettings planetSettings, DesiredWestPaySettings westPaySettings,
            DesiredNetsSettings netsSettings)
        {
            paymentMethod paymentMethod;
            lock (paymentMethods) // Program updates them as the settings change
                paymentMethod = paymentMethods.First();
            // Ids are matched exactly and case-sensitively; any other value, "chipdna" included,
            // reaches the default case.
            switch (paymentMethod.id)
            {
                case "ChipDNA":
                    // Needs chipDnaSettings.Terminal to be set; the address and port are this
                    // class's constants.
                    return ChipDnaPaymentHandler.Create(orderReference, new ChipDnaClientConfiguration
                    {
                        ServerAddress = ChipDnaServerAddress,
                        ServerPort = ChipDnaServerPort,
                        TerminalId = chipDnaSettings.Terminal.TerminalId
                    }, transactionSocketConnector, transactionCancellationToken);
                case "RENVIDEX":
                    return RenvidexPaymentHandler.Create(orderReference, RenvidexConfiguration(renvidexSettings),
                        transactionSocketConnector, transactionCancellationToken);
                case "Adyen":
                    return new AdyenPaymentHandler(orderReference, transactionSocketConnector, transactionCancellationToken,
                        paymentMethod.eventContract, kioskSettings, adyenSettings);
                case "Planet":
                    return new PlanetPaymentHandler(orderReference, transactionSocketConnector, transactionCancellationToken,
                        paymentMethod.eventContract, kioskSettings, planetSettings);
                case "WestPay":
                    // The terminal comes from the first WestPay monitor; with no such monitor the
                    // handler receives null.
                    return new WestPaymentHandler(orderReference, transactionSocketConnector, transactionCancellationToken,
                        paymentMethod.eventContract, kioskSettings, westPaySettings,
                        _monitors.OfType<WestPayTerminalMonitor>().FirstOrDefault()?.getCurrentWestTerminal());
                case "Nets":
                    // The terminal comes from the first Nets monitor; with no such monitor the
                    // handler receives null.
                    return new NetsPaymentHandler(orderReference, transactionSocketConnector, transactionCancellationToken,
                        paymentMethod.eventContract, kioskSettings, netsSettings,
                        _monitors.OfType<NetsTerminalMonitor>().FirstOrDefault()?.getCurrentNetsTerminal());
                case "Fake":
                    // "Fake" selects FakeChipDnaPaymentHandler, which receives no provider
                    // settings.
                    return new FakeChipDnaPaymentHandler(orderReference, transactionSocketConnector, transactionCancellationToken,
                        paymentMethod.eventContract);
                default:
                    throw new NotSupportedException($"Payment method '{paymentMethod.id}' is not supported");
            }
        }

        /// <summary>
        /// The printing handler of a printer name (PrinterName or RestaurantPrinterName); null when it is disabled.
        /// </summary>
        private IPrintingHandler CreatePrintingHandler(string printerName, DesiredKioskSettings.PrinterSettings printerSettings,
            TransactionSocketConnector transactionSocketConnector, DesiredKioskSettings kioskSettings, DesiredRenvidexSettings renvidexSettings)
        {
            // Reads the token field, so it must be called after HandleRequest has set it. An empty
            // name and "Fake" both give the fake handler, so an unset printer name still yields a
            // printing handler.
            if (string.IsNullOrEmpty(printerName) || printerName == "Fake")
            {
                return new FakePrintingHandler(transactionSocketConnector, _transactionCancellationToken);
            }

            if (printerName == "Disabled")
            {
                return null;
            }

            if (printerName == "RENVIDEX")
            {
                return RenvidexPrintingHandler.Create(kioskSettings, RenvidexConfiguration(renvidexSettings), transactionSocketConnector,
                    _transactionCancellationToken, Assembly.GetExecutingAssembly(), typeof(TransactionRequestHandler).Namespace);
            }

            // The fixed name "WindowsPrintSpooler" replaces the given printer settings with
            // Program's global spooler settings.
            if (printerName == "WindowsPrintSpooler")
            {
                var spoolerSettings = Program._windowsPrintSpoolerSettings;
                printerSettings = new DesiredKioskSettings.PrinterSettings
                {
                    PrinterQueueName = spoolerSettings.PrinterQueueName,
                    Encoding = spoolerSettings.Encoding,
                    PrinterControlCode = spoolerSettings.PrinterControlCode,
                    TimeoutPrinting = spoolerSettings.TimeoutPrinting,
                    MonitorInterval = spoolerSettings.MonitorInterval
                };
            }
            else if (!Program.AllWindowsSpoolerPrintersIdentifier.ToLower().Contains(printerName.ToLower()))
            {
                throw new NotSupportedException($"Printer '{printerName}' is not supported");
            }

            return new WindowsPrintSpoolerPrintingHandler(transactionSocketConnector, _transactionCancellationToken, kioskSettings,
                Assembly.GetExecutingAssembly(), printerSettings);
        }

        /// <summary>
        /// Shared by the RENVIDEX payment and printing handlers, each with a two-minute timeout.
        /// </summary>
        private static RenvidexWSClientConfiguration RenvidexConfiguration(DesiredRenvidexSettings renvidexSettings) =>
            new RenvidexWSClientConfiguration
            {
                ServerAddress = renvidexSettings.ServerAddress,
                ServerPort = renvidexSettings.ServerPort,
                Timeout = new TimeSpan(0, 2, 0)
            };
    }
}

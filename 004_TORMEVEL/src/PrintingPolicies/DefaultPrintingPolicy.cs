/*
 * Prints the receipt for a placed order on a kiosk printer, a restaurant printer or both. Each
 * attempt is reported over the transaction socket as a started event followed by a completed or
 * failed event. A check number of "0" first sends an order-placement-failed error, then tries a
 * cash receipt on both printers without throwing. Otherwise the receipt type chooses the path:
 * order confirmations go to the kiosk only, cash receipts fall back to the restaurant printer, and
 * failures end in PrintingFailedException. A null handler is treated as a failed print.
 */
using TORMEVEL.Exceptions;
using TORMEVEL.OrderHandlers;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.PrintingHandlers;
using TORMEVEL.TransactionConnector;
using log4net;
using System;

namespace TORMEVEL.PrintingPolicies
{
    /// <summary>
    /// There are no fields besides the logger, so an instance keeps no state between
    /// ProcessPrinting calls.
    /// </summary>
    public class DefaultPrintingPolicy : IPrintingPolicy
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DefaultPrintingPolicy));

        /// <summary>
        /// orderReference is used only in log text. receiptType is matched without regard to case
        /// but passed on to the handler as given. CheckNumber must not be null, and receiptType
        /// must not be null unless CheckNumber is "0".
        /// </summary>
        public void ProcessPrinting(
            string orderReference,
            IPrintingHandler kioskPrintingHandler,
            IPrintingHandler restaurantPrintingHandler,
            PlaceOrderRequest placeOrderRequest,
            PlaceOrderResult placeOrderResult,
            PaymentReservationResult paymentResult,
            string receiptType,
            TransactionSocketConnector transactionSocketConnector)
        {
            // The log line names each missing printer, so with both handlers null it appends both
            // notes.
            Log.Info($"Starting printing receipt for order '{orderReference}' using DefaultPrintingPolicy." +
                (kioskPrintingHandler is null ? " No kiosk printer is configured." : "") +
                (restaurantPrintingHandler is null ? " No restaurant printer is configured." : ""));

            // The check compares against the string "0", so "00" or " 0" take the normal path. In
            // this branch receiptType is never read, and no print failure throws.
            if (placeOrderResult.CheckNumber.Equals("0"))
            {
                // If order placement failed, send a payment failed message with code OrderPlacementFailedPaymentAnnulFailed
                transactionSocketConnector.Send(TransactionErrorFactory.CreateOrderPlacementFailedPaymentAnnulFailedError());

                // Print nollnota receipt on kiosk printer
                Log.Debug($"Printing nollnota cashreceipt on kiosk printer for order '{orderReference}'");
                transactionSocketConnector.Send(TransactionEventFactory.CreateReceiptPrintingStartedEvent());

                // Starting from Success = false lets a missing handler end in the same failed
                // event as a failed print.
                PrintResult kioskPrintResult = new PrintResult() { Success = false };
                if (kioskPrintingHandler is not null)
                {
                    // The literal "CashReceipt" is sent whatever receiptType was passed.
                    kioskPrintResult = kioskPrintingHandler.PrintReceipt(placeOrderRequest, placeOrderResult, paymentResult, PrintingTarget.Kiosk, "CashReceipt");
                }
                else
                {
                    Log.Info($"Kiosk printer is not configured. Printing failed.");
                }
                if (kioskPrintResult.Success)
                {
                    Log.Info($"Printing nollnota cashreceipt on kiosk printer succeeded for order '{orderReference}'");
                    transactionSocketConnector.Send(TransactionEventFactory.CreateReceiptPrintingCompletedEvent());
                }
                else
                {
                    Log.Error($"Printing cashreceipt on kiosk printer failed for order '{orderReference}'");
                    transactionSocketConnector.Send(TransactionEventFactory.CreateReceiptPrintingFailedEvent());
                }

                // Print nollnota receipt on restaurant printer
                Log.Debug($"Printing nollnota cashreceipt on restaurant printer '{orderReference}'");
                // The restaurant attempt runs whether or not the kiosk attempt succeeded, and it
                // uses the backup-receipt events instead of the receipt events.
                transactionSocketConnector.Send(TransactionEventFactory.CreateBackupReceiptPrintingStartedEvent());

                PrintResult restaurantPrintResult = new PrintResult() { Success = false };
                if (restaurantPrintingHandler is not null)
                {
                    restaurantPrintResult = restaurantPrintingHandler.PrintReceipt(placeOrderRequest, placeOrderResult, paymentResult, PrintingTarget.Restaurant, "CashReceipt");
                }
                else
                {
                    Log.Info($"Restaurant printer is not configured. Printing failed.");
                }
                if (restaurantPrintResult.Success)
                {
                    Log.Info($"Printing nollnota cashreceipt on restaurant printer succeeded for order '{orderReference}'");
                    transactionSocketConnector.Send(TransactionEventFactory.CreateBackupReceiptPrintingCompletedEvent());
                }
                else
                {
                    Log.Error($"Printing nollnota cashreceipt on restaurant printer failed for order '{orderReference}'");
                    transactionSocketConnector.Send(TransactionEventFactory.CreateBackupReceiptPrintingFailedEvent());
                }
            }
            else
            {
                PrintResult printResult;
                // ToLower makes the match case-insensitive, so "CashReceipt" and "CASHRECEIPT"
                // both reach the cashreceipt case.
                switch (receiptType.ToLower())
                {
                    // Order confirmations have no fallback: a kiosk failure, including a missing
                    // kiosk handler, sends the failed event and throws.
                    case "orderconfirmation":
                        {
                            Log.Debug($"Printing orderconfirmation receipt on kiosk printer...");
                            transactionSocketConnector.Send(TransactionEventFactory.CreateReceiptPrintingStartedEvent());
                            if (kioskPrintingHandler is not null)
                            {
                                printResult = kioskPrintingHandler.PrintReceipt(placeOrderRequest, placeOrderResult, paymentResult, PrintingTarget.Kiosk, receiptType);
                            }
                            else
                            {
                                // Without a kiosk handler no PrintReceipt call is made, and this
                                // default failed result is what the exception carries.
                                printResult = new PrintResult() { Success = false };
                                Log.Info($"Kiosk printer is not configured. Printing failed.");
                            }

                            if (printResult.Success)
                            {
                                Log.Info($"Printing orderconfirmation receipt on kiosk printer succeeded for order '{orderReference}'");
                                transactionSocketConnector.Send(TransactionEventFactory.CreateReceiptPrintingCompletedEvent());
                            }
                            else
                            {
                                Log.Error($"Printing orderconfirmation receipt on kiosk printer failed for order '{orderReference}'");
                                transactionSocketConnector.Send(TransactionEventFactory.CreateReceiptPrintingFailedEvent());
                                throw new PrintingFailedException(printResult);
                            }
                            // Returning here skips the NotSupportedException after the switch.
                            return;
                        }
                    // Cash receipts try the kiosk first and move to the restaurant printer only
                    // when that fails.
                    case "cashreceipt":
                        {

                            Log.Debug($"Printing cashreceipt on kiosk printer...");
                            transactionSocketConnector.Send(TransactionEventFactory.CreateReceiptPrintingStartedEvent());
                            if (kioskPrintingHandler is not null)
                            {
                                printResult = kioskPrintingHandler.PrintReceipt(placeOrderRequest, placeOrderResult, paymentResult, PrintingTarget.Kiosk, receiptType);
                            }
                            else
                            {
                                printResult = new PrintResult() { Success = false };
                                Log.Info($"Kiosk printer is not configured. Printing failed.");
                            }

                            if (printResult.Success)
                            {
                                Log.Info($"Printing cashreceipt on kiosk printer succeeded for order '{orderReference}'");
                                transactionSocketConnector.Send(TransactionEventFactory.CreateReceiptPrintingCompletedEvent());
                            }
                            else
                            {
                                // A kiosk failure here is logged at Debug and sends no
                                // receipt-failed event; the backup started event follows instead.
                                Log.Debug($"Printing cashreceipt on kiosk printer failed for order '{orderReference}'");

                                Log.Debug($"Printing cashreceipt on backup printer...");
                                transactionSocketConnector.Send(TransactionEventFactory.CreateBackupReceiptPrintingStartedEvent());
                                if (restaurantPrintingHandler is not null)
                                {
                                    printResult = restaurantPrintingHandler.PrintReceipt(placeOrderRequest, placeOrderResult, paymentResult, PrintingTarget.Restaurant, receiptType);
                                }
                                else
                                {
                                    printResult = new PrintResult() { Success = false };
                                    Log.Info($"Backup printer is not configured. Printing failed.");
                                    // With no restaurant handler this throws right after the
                                    // backup started event, so no backup failed event is sent. The
                                    // inner exception carries the message "ForceClosedKiosk".
                                    throw new PrintingFailedException(printResult, new Exception("ForceClosedKiosk"));
                                }

                                // Success on the backup printer ends the call normally, so the
                                // caller sees no exception even though the kiosk print failed.
                                if (printResult.Success)
                                {
                                    Log.Info($"Printing cashreceipt on backup printer succeeded for order '{orderReference}'");
                                    transactionSocketConnector.Send(TransactionEventFactory.CreateBackupReceiptPrintingCompletedEvent());
                                }
                                else
                                {
                                    Log.Error($"Printing cashreceipt on backup printer failed for order '{orderReference}'");
                                    transactionSocketConnector.Send(TransactionEventFactory.CreateBackupReceiptPrintingFailedEvent());
                                    // When both printers fail, this throws the same exception as
                                    // the missing-handler case, carrying the result of the
                                    // restaurant attempt.
                                    throw new PrintingFailedException(printResult, new Exception("ForceClosedKiosk"));
                                }
                            }

                            return;
                        }
                }

                // Reached only when receiptType matches no case, for example "invoice". The
                // message uses receiptType as it was passed.
                Log.Error("Receipttype '" + receiptType + "' not supported!");
                throw new NotSupportedException("Receipttype '" + receiptType + "' not supported!");
            }
        }
    }
}

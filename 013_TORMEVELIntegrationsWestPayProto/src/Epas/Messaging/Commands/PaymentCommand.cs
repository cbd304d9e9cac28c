/*
 * Sends a payment message through the terminal client and, while waiting for the payment response,
 * collects the print requests (receipts) the terminal sends. The timeout and abort handling is the
 * same as in the capture command: wait for DueTime, send an abort, then wait five more seconds.
 * The response and the collected receipts are combined into a PaymentResult. That result holds
 * receipt text, card, EMV and terminal details taken from the first receipt with an unmasked PAN,
 * plus a JSON transaction token when the payment succeeded. Failures are converted to a failed
 * command result by exception type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests;
using TORMEVEL.Integrations.WestPay.Protocols.Results;
using log4net;
using Newtonsoft.Json;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Commands
{
    public class PaymentCommand : Command, ICommand
    {
        private readonly WestTerminalClient _messageClient;

        private readonly IEpasMessageFactory _messageFactory;

        private readonly PaymentRequest _paymentRequest;

        private readonly ILog _log = LogManager.GetLogger(typeof(PaymentCommand));

        public PaymentCommand(WestTerminalClient messageClient, IEpasMessageFactory messageFactory,
            PaymentRequest paymentRequest, TimeSpan timeout)
            : base(timeout)
        {
            _messageClient = messageClient;
            _messageFactory = messageFactory;
            _paymentRequest = paymentRequest;
        }

        public override async Task<ICommandResult> ExecuteAsync()
        {
            // This list is filled by the subscription callback below and read by CreateResult
            // after the response arrives.
            var receipts = new List<PrintRequestType>();

            IDisposable messageSubscription = null;
            // Created outside the try block, so a factory exception propagates instead of becoming
            // a failure result; the abort reuses this message's ServiceID.
            var paymentMessage = _messageFactory.CreateFromRequest(_paymentRequest);
            try
            {
                _log.Debug("Sending payment request");

                var messageReceipts = await _messageClient.SendAsync(paymentMessage).ConfigureAwait(false);
                _log.Debug($"Payment request message sent, waiting for response (timeout {Timeout})");

                var printRequests = messageReceipts.WithBodyOfType<PrintRequestType>();
                var bodies = messageReceipts.WithBodyOfType<PaymentResponseType>();
                // TakeUntil(bodies) stops collecting as soon as a payment response appears, so
                // print requests arriving after it are not included. The subscription is disposed
                // in the finally block.
                messageSubscription = printRequests.TakeUntil(bodies).Subscribe(m => receipts.Add(m));

                PaymentResponseType paymentResponse;

                try
                {
                    // If no payment response arrives within DueTime, the TimeoutException triggers
                    // the abort path below.
                    paymentResponse = await bodies
                                           .Timeout(DueTime)
                                           .FirstAsync();

                    _log.Debug("Received payment response, processing the result");
                }
                catch (TimeoutException e)
                {
                    _log.Warn("Payment request timed out, attempting to abort payment");

                    // Links the abort to the pending payment through its ServiceID and category,
                    // with the timeout message as the reason.
                    var abortRequest = new AbortRequest(
                        paymentMessage.MessageHeader.ServiceID,
                        _paymentRequest.Category,
                        e.Message);

                    _log.Debug("Aborting payment request...");
                    var abortMessage = _messageFactory.CreateFromRequest(abortRequest);
                    await _messageClient.SendAsync(abortMessage).ConfigureAwait(false);

                    // A second TimeoutException here escapes the inner catch and becomes
                    // ErrorCondition.Timeout in the outer handler.
                    bodies = messageReceipts.WithBodyOfType<PaymentResponseType>()
                        .Timeout(DateTimeOffset.Now.Add(TimeSpan.FromSeconds(5)));

                    paymentResponse = await bodies
                        .FirstAsync();
                }

                return CreateResult(paymentResponse, receipts);
            }
            catch (Exception e)
            {
                _log.Warn($"Payment request failed due to {e.Message}", e);
                var error = ErrorCondition.Undefined;

                // Both InvalidOperationException, which FirstAsync raises on an empty completed
                // stream, and IOException map to DeviceOut. Any unlisted exception type stays
                // Undefined.
                if (e is InvalidOperationException)
                {
                    error = ErrorCondition.DeviceOut;
                }
                else if (e is IOException)
                {
                    error = ErrorCondition.DeviceOut;
                }
                else if (e is TimeoutException)
                {
                    error = ErrorCondition.Timeout;
                }

                _log.Debug($"Converted {e.GetType()} to payment result with error condition {error}", e);

                return CommandResult<PaymentResult>.Failure(error);
            }
            finally
            {
                messageSubscription?.Dispose();
            }
        }

        private static PaymentResult CreateResult(PaymentResponseType paymentResponse,
            IEnumerable<PrintRequestType> receipts)
        {
            // A null or unparseable condition string leaves the default enum value, because the
            // TryParse result is ignored.
            Enum.TryParse(paymentResponse?.Response?.ErrorCondition, out EpasErrorCondition condition);
            var receiptText = GetReceiptText(receipts);
            // When no receipt qualifies, this is null. Every receipt-derived field is then null,
            // and Cvm and CardEntryMode are cast from 0.
            var unmaskedReceipt = GetUnmaskedReceipt(receipts);
            return new PaymentResult
            {
                Success = IsPaymentSucessful(paymentResponse),
                Error = condition.AsErrorCondition(),
                Amount = paymentResponse?.PaymentResult?.AmountsResp?.AuthorizedAmount ?? decimal.MinusOne,
                ReferenceNumber = paymentResponse?.POIData?.POITransactionID.TransactionID,
                BankAgent = unmaskedReceipt?.ReceiptData?.BankAgentName,
                StoreNumber = unmaskedReceipt?.ReceiptData?.AcquirerReference,
                TerminalId = unmaskedReceipt?.ReceiptData?.TerminalId,
                Cvm = (CardholderVerificationMethod) (unmaskedReceipt?.GetCvm() ?? 0),
                CardInfo = new CardData()
                {
                    Issuer = unmaskedReceipt?.ReceiptData?.CardData?.Name,
                    MaskedPan = unmaskedReceipt?.ReceiptData?.CardData?.MaskedPan,
                    CardEntryMode =
                        (CardEntryMode) (unmaskedReceipt?.GetCardEntryMode() ?? 0)
                },
                EmvInfo = new EmvData()
                {
                    Aid = unmaskedReceipt?.ReceiptData?.EmvData?.ApplicationId,
                    Tvr = unmaskedReceipt?.ReceiptData?.EmvData?.Tvr,
                    Tsi = unmaskedReceipt?.ReceiptData?.EmvData?.Tsi,
                    ResponseCode = unmaskedReceipt?.ReceiptData?.EmvData?.ResponseCode,
                },
                Timestamp = paymentResponse?.POIData?.POITransactionID?.TimeStamp,
                TransactionReceipt =
                    FormatTransactionReceipt('\f', receiptText),
                TransactionToken = CreateTransactionToken(paymentResponse),
            };
        }

        /// <summary>
        /// Appends the form-feed character only to non-empty text. For example, "ABC" becomes
        /// "ABC\f", while null or "" is returned unchanged.
        /// </summary>
        private static string FormatTransactionReceipt(char asciiFormFeed,
            string receiptText)
        {
            if (!string.IsNullOrEmpty(receiptText))
            {
                return receiptText + asciiFormFeed;
            }

            return receiptText;
        }

        private static bool IsPaymentSucessful(PaymentResponseType paymentResponse)
        {
            return paymentResponse?.Response?.Result == "Success";
        }

        /// <summary>
        /// Returns null unless Result is exactly "Success". Otherwise it serializes the amount,
        /// transaction ID, reservation period and timestamp to JSON with Json.NET.
        /// </summary>
        private static string CreateTransactionToken(PaymentResponseType paymentResponse)
        {
            if (paymentResponse?.Response?.Result != "Success")
            {
                return null;
            }

            var token = new WestTransactionToken
            {
                AuthorizedAmount = paymentResponse?.PaymentResult?.AmountsResp?.AuthorizedAmount ?? 0,
                OriginalTransactionId = paymentResponse?.POIData?.POITransactionID?.TransactionID,
                ValidityDate = paymentResponse?.PaymentResult?.AllowedReservationTimePeriod,
                Timestamp = paymentResponse.POIData.POITransactionID.TimeStamp
            };

            return JsonConvert.SerializeObject(token);
        }

        private static PrintRequestType GetUnmaskedReceipt(IEnumerable<PrintRequestType> receipts)
        {
            // Matches when the PAN's first character is a digit; IgnoreCase has no effect on
            // digits. For example, "4111…" matches, while "****1234" and an empty value do not.
            var re = new Regex(@"^\d", RegexOptions.IgnoreCase);
            return receipts.Where((PrintRequestType m) => re.IsMatch(m.ReceiptData?.CardData?.MaskedPan ?? string.Empty))
                .FirstOrDefault();
        }

        private static string GetReceiptText(IEnumerable<PrintRequestType> receipts)
        {
            // Customer receipts are preferred. If any exist, their output lines are concatenated
            // in arrival order with no separator.
            var costumerReceipts = receipts
                .Where(r => r.PrintOutput.DocumentQualifier == "CustomerReceipt");
            if (costumerReceipts.Any())
            {
                return string.Join("", costumerReceipts.SelectMany(r => r?.PrintOutput?.OutputContent
                    ?.OutputText.Select(t => t.Value) ?? Array.Empty<string>()));
            }

            // Cashier receipts are used only when no customer receipt exists. With neither,
            // string.Join yields "".
            var cashierReceipts = receipts
                .Where(r => r.PrintOutput.DocumentQualifier == "CashierReceipt");
            return string.Join("", cashierReceipts.SelectMany(r => r?.PrintOutput?.OutputContent
                ?.OutputText.Select(t => t.Value) ?? Array.Empty<string>()));
        }
    }
}

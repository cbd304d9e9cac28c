/*
 * Fetches the terminal's last transaction receipt and then its last financial result through two
 * admin requests, and maps both into a PaymentResult. ExecuteAsync gives each request half of the
 * command timeout, runs them one after the other, and turns any exception into a failure result
 * with an error condition. Each request sends its arguments and filters the returned message
 * observable by type. It gathers receipt text or the result event until the first
 * LocalModeEventArgs reply arrives, then throws if an error event or a non-success admin result
 * was seen. CreateResult converts minor-unit amounts and, for successful payments, serializes the
 * token that PaymentAnnulmentCommand reads back.
 */
using System;
using System.Globalization;
using System.Reactive.Linq;
using System.Threading.Tasks;
using BBS.BAXI;
using TORMEVEL.Integrations.Nets.Protocols.Baxi.Requests;
using TORMEVEL.Integrations.Nets.Protocols.Results;
using log4net;
using Newtonsoft.Json;

namespace TORMEVEL.Integrations.Nets.Protocols.Baxi.Commands
{
    public class LastPaymentCommand : Command
    {
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
        private readonly NetsTerminalClient _baxiClient;
        private readonly ILog _log = LogManager.GetLogger(typeof(LastPaymentCommand));
        private readonly AdminRequest _transactionReceiptRequest;
        private readonly AdminRequest _transactionResultRequest;

        public LastPaymentCommand(NetsTerminalClient baxiClient, TimeSpan timeout) : base(timeout)
        {
            _baxiClient = baxiClient;
            // Both request objects are built once here and reused on every ExecuteAsync call.
            _transactionReceiptRequest = new AdminRequest(AdminRequestCode.LastTransactionReceipt);
            _transactionResultRequest = new AdminRequest(AdminRequestCode.LastTransactionResult);
        }

        public override async Task<ICommandResult> ExecuteAsync()
        {
            PaymentResult result;
            // With a 20 s command timeout each request waits up to 10 s, and because the waits run
            // in sequence the total stays near the command timeout.
            var requestTimeout = TimeSpan.FromSeconds(Timeout.TotalSeconds / 2);
            var transactionResultTimeout = TimeSpan.FromSeconds(Timeout.TotalSeconds / 2);
            try
            {
                // If the receipt request throws, the result request is never sent and the catch
                // block decides the outcome.
                var receipt = await GetLastTransactionReceipt(requestTimeout).ConfigureAwait(false);
                var paymentInfo = await GetLastTransactionResult(transactionResultTimeout).ConfigureAwait(false);
                result = CreateResult(paymentInfo, receipt);
            }
            catch (Exception e)
            {
                _log.Warn($"Failed to get last payment result due to {e.Message}", e);
                // Checked in order: InvalidOperationException maps to DeviceOut,
                // BaxiCommandException to its own mapped condition, TimeoutException to Timeout,
                // and anything else, such as a FormatException from CreateResult, to Undefined.
                if (e is InvalidOperationException)
                    result = CommandResult<PaymentResult>.Failure(ErrorCondition.DeviceOut);
                else if (e is BaxiCommandException exception)
                    result = CommandResult<PaymentResult>.Failure(exception.AsErrorCondition());
                else if (e is TimeoutException)
                    result = CommandResult<PaymentResult>.Failure(ErrorCondition.Timeout);
                else
                    result = CommandResult<PaymentResult>.Failure(ErrorCondition.Undefined);

                // The terminal error code is added to the message only when the exception is a
                // BaxiCommandException.
                _log.Debug(
                    $"Converted {e.GetType()} :: {(e is BaxiCommandException ? $"[{((BaxiCommandException)e).ErrorCode}] - " : "")} \"{e.Message}\" to payment result with error condition {result.Error}");
            }

            _log.Debug(result);
            return result;
        }

        private async Task<string> GetLastTransactionReceipt(TimeSpan timeout)
        {
            // Print text is appended here, so the receipt stays empty if no text arrives before
            // the admin reply.
            var receipt = string.Empty;
            BaxiErrorEventArgs errorEvent = null;

            _log.Debug($"Sending admin request {(int)_transactionReceiptRequest.RequestCode:X} (Get last transaction receipt)");

            var messages = await _baxiClient.SendAsync(_transactionReceiptRequest.Arguments).ConfigureAwait(false);

            _log.Debug($"Admin request was sent, awaiting response (timeout {timeout})");

            var errors = messages.OfType<BaxiErrorEventArgs>();
            var receipts = messages.OfType<PrintTextEventArgs>();
            // Stopping at the first error completes this stream, so FirstOrDefaultAsync yields
            // null at once instead of waiting for the deadline.
            var adminResults = messages.OfType<LocalModeEventArgs>()
                .TakeUntil(errors);

            using var errorSubscription = errors.Subscribe(e => errorEvent = e);
            // Text is collected only until the first admin result, so lines printed after that
            // reply are not part of the receipt.
            using var receiptSubscription = receipts
                .TakeUntil(adminResults)
                .Subscribe(ev => receipt += ev.PrintText);

            // The deadline is absolute; if neither an admin result nor an error arrives by then, a
            // TimeoutException reaches ExecuteAsync's catch block.
            var result = await adminResults.Timeout(DateTimeOffset.Now.Add(timeout)).FirstOrDefaultAsync();

            // The error check must come before reading result, because after an error result is
            // null.
            if (errorEvent != null)
                throw new BaxiCommandException(errorEvent.ErrorCode, errorEvent.ErrorString);

            // Unknown is reported as lost communication, and every other non-success code as a
            // rejection; the raw code travels in the exception for AsErrorCondition to map.
            if (result.Result == (int)LocalModeResult.Unknown) throw new BaxiCommandException(result.Result, "Lost communication with terminal");
            if (result.Result != (int)LocalModeResult.AdminSuccess)
                throw new BaxiCommandException(result.Result,
                    $"Request rejected? Admin result: {result.Result} - {result.RejectionReason}");

            return receipt;
        }

        private async Task<LastFinancialResultEventArgs> GetLastTransactionResult(TimeSpan timeout)
        {
            // Holds the last financial result seen before the admin reply; if none arrives it
            // stays null and CreateResult returns null, which ExecuteAsync then returns.
            LastFinancialResultEventArgs paymentInfo = null;
            BaxiErrorEventArgs errorEvent = null;

            _log.Debug(
                $"Sending admin request {(int)_transactionResultRequest.RequestCode:X} (Get last transaction result)");

            var messages = await _baxiClient.SendAsync(_transactionResultRequest.Arguments).ConfigureAwait(false);

            _log.Debug($"Admin request was sent, awaiting response (timeout {timeout})");

            var errors = messages.OfType<BaxiErrorEventArgs>();
            var paymentInfos = messages.OfType<LastFinancialResultEventArgs>();
            var adminResults = messages.OfType<LocalModeEventArgs>()
                .TakeUntil(errors);

            using var errorSubscription = errors.Subscribe(e => errorEvent = e);
            using var paymentInfoSubscription = paymentInfos
                .TakeUntil(adminResults)
                .Subscribe(ev => paymentInfo = ev);

            var result = await adminResults.Timeout(DateTimeOffset.Now.Add(timeout)).FirstOrDefaultAsync();

            if (errorEvent != null)
                throw new BaxiCommandException(errorEvent.ErrorCode, errorEvent.ErrorString);

            if (result.Result == (int)LocalModeResult.Unknown) throw new BaxiCommandException(result.Result, "Lost communication with terminal");
            if (result.Result != (int)LocalModeResult.AdminSuccess)
                throw new BaxiCommandException(result.Result,
                    $"Request rejected? Admin result: {result.Result} - {result.RejectionReason}");

            return paymentInfo;
        }

        /// <summary>
        /// Success means Result is 0. TotalAmount is in minor units, so 12345 becomes 123.45. The
        /// terminal timestamp must match yyyyMMddHHmmss exactly, or ParseExact throws; an empty
        /// timestamp leaves Timestamp null.
        /// </summary>
        public PaymentResult CreateResult(LastFinancialResultEventArgs paymentInfo, string receipt)
        {
            if (paymentInfo == null) return null;

            var paymentResult = new PaymentResult
            {
                Success = paymentInfo.Result == 0,
                Error = paymentInfo.Error(),
                Amount = (decimal) paymentInfo.TotalAmount / 100,
                BankAgent = paymentInfo.BankAgent,
                TerminalId = paymentInfo.TerminalID,
                StoreNumber = receipt?.GetStoreNumber(),
                ReferenceNumber = paymentInfo.StanAuth,
                CardInfo = new CardData
                {
                    Issuer = paymentInfo.CardIssuerName,
                    MaskedPan = paymentInfo.TruncatedPan
                },
                EmvInfo = new EmvData
                {
                    Aid = paymentInfo.AID,
                    Tvr = paymentInfo.TVR,
                    Tsi = paymentInfo.TSI,
                    ResponseCode = paymentInfo.ResponseCode
                },
                TransactionReceipt = receipt,
                Timestamp = !string.IsNullOrEmpty(paymentInfo.Timestamp)
                    ? DateTime.ParseExact(paymentInfo.Timestamp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                    : (DateTime?) null
            };

            // The token is made only for successful payments; ReferenceNumber becomes the original
            // transaction id, and a missing timestamp falls back to the current UTC time.
            if (paymentResult.Success)
            {
                var transactionToken = new NetsTransactionToken
                {
                    Amount = paymentResult.Amount,
                    OriginalTransactionId = paymentResult.ReferenceNumber,
                    Timestamp = paymentResult.Timestamp ?? DateTime.UtcNow,
                    OptionalData = paymentInfo.OptionalData
                };

                paymentResult.TransactionToken = JsonConvert.SerializeObject(transactionToken);
            }

            return paymentResult;
        }
    }
}

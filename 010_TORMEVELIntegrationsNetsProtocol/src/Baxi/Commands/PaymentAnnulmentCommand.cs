/*
 * Reverses an earlier payment described by the JSON transaction token that LastPaymentCommand
 * produces. The constructor decodes the token and builds a fixed return request carrying the
 * amount in minor units. ExecuteAsync sends the request and waits, until the base class's DueTime,
 * for the first LocalModeEventArgs, stopping early on a terminal error event. The reply, or any
 * exception, is then mapped to a PaymentAnnulmentResult.
 */
using System;
using System.Globalization;
using System.Reactive.Linq;
using System.Threading.Tasks;
using BBS.BAXI;
using TORMEVEL.Integrations.Nets.Protocols.Results;
using log4net;
using Newtonsoft.Json;

namespace TORMEVEL.Integrations.Nets.Protocols.Baxi.Commands
{
    public class PaymentAnnulmentCommand : Command
    {
        private readonly NetsTerminalClient _baxiClient;
        private readonly ILog _log = LogManager.GetLogger(typeof(PaymentCommand));
        private readonly TransferAmountArgs _taa;

        private readonly NetsTransactionToken _token;

        public PaymentAnnulmentCommand(NetsTerminalClient baxiClient, string transactionToken, TimeSpan timeout) :
            base(timeout)
        {
            _baxiClient = baxiClient;
            // Invalid token JSON makes the constructor throw, outside ExecuteAsync's failure
            // mapping. The amount 123.45 becomes Amount1 12345, and the int cast drops any
            // fraction below one minor unit.
            _token = JsonConvert.DeserializeObject<NetsTransactionToken>(transactionToken);

            // Hardcoded values because these aren't implemented in BBS ¯\_(ツ)_/¯
            // https://betalingsterminal.atlassian.net/wiki/spaces/FS/pages/1829224450/Cancellation+of+account+transaction

            _taa = new TransferAmountArgs
            {
                OperID = "0000",
                Amount1 = (int) (_token.Amount * 100), // Amount to be reversed
                Type1 = 66, // 66 / B = Return
                Amount2 = 0, // Tip amount
                Type2 = 48, // 48 / 0 = Nothing
                Amount3 = 0, // Dinner bill accounting
                Type3 = 48, // 48 / 0 = Nothing
                HostData = string.Empty,
                ArticleDetails = string.Empty,
                PaymentConditionCode = string.Empty,
                AuthCode = "ABC",
                OptionalData = _token.OptionalData
            };
        }

        public override async Task<ICommandResult> ExecuteAsync()
        {
            PaymentAnnulmentResult annulmentResult;
            try
            {
                _log.Debug($"Sending payment annulment request ({_taa.Amount1 / 100m})");

                BaxiErrorEventArgs errorEvent = null;

                var messages = await _baxiClient.SendAsync(_taa).ConfigureAwait(false);

                _log.Debug($"Payment annulment request sent, waiting for response (timeout {Timeout}");

                var errors = messages.OfType<BaxiErrorEventArgs>();
                var adminResults = messages.OfType<LocalModeEventArgs>();
                var receipts = messages.OfType<PrintTextEventArgs>();
                // Results stop at the first error event, so FirstOrDefaultAsync then yields null
                // rather than waiting for the deadline.
                var results = adminResults.TakeUntil(errors);

                using var errorSubscription = errors.Subscribe(e => errorEvent = e);

                // If no reply or error arrives before DueTime, a TimeoutException is mapped to
                // Timeout below.
                var result = await results.Timeout(DueTime).FirstOrDefaultAsync();

                // This check precedes any use of result, which is null whenever an error ended the
                // stream.
                if (errorEvent != null)
                    throw new BaxiCommandException(errorEvent.ErrorCode, errorEvent.ErrorString);

                // Only Unknown is thrown here; other non-zero codes reach CreateResult and come
                // back as Success false with their mapped Error.
                if (result.Result == (int)LocalModeResult.Unknown) throw new BaxiCommandException(result.Result, "Lost communication with terminal");

                annulmentResult = CreateResult(result);
            }
            catch (Exception e)
            {
                _log.Warn($"Payment annulment request failed due to {e.Message}", e);
                // Starts as Undefined so that exceptions matching none of the checked types keep
                // that condition.
                var errorCondition = ErrorCondition.Undefined;
                if (e is InvalidOperationException)
                    errorCondition = ErrorCondition.DeviceOut;
                else if (e is BaxiCommandException exception)
                    errorCondition = exception.AsErrorCondition();
                else if (e is TimeoutException)
                    errorCondition = ErrorCondition.Timeout;

                _log.Debug(
                    $"Converted {e.GetType()} :: {(e is BaxiCommandException ? $"[{((BaxiCommandException)e).ErrorCode}] - " : "")} \"{e.Message}\" to error condition {errorCondition}");

                annulmentResult = CommandResult<PaymentAnnulmentResult>.Failure(errorCondition);
            }

            _log.Debug(annulmentResult);
            return annulmentResult;
        }

        /// <summary>
        /// Amount reflects the requested amount in _taa, not a value reported by the terminal. The
        /// terminal timestamp is parsed as local time and converted to UTC, and the current UTC
        /// time is used when it is empty.
        /// </summary>
        public PaymentAnnulmentResult CreateResult(LocalModeEventArgs paymentReservationInfo)
        {
            if (paymentReservationInfo == null) return null;

            return new PaymentAnnulmentResult
            {
                Success = paymentReservationInfo.Result == 0,
                Error = paymentReservationInfo.Error(),
                Amount = (decimal) _taa.Amount1 / 100,
                TransactionId = paymentReservationInfo.StanAuth,
                UtcTimestamp = !string.IsNullOrEmpty(paymentReservationInfo.Timestamp)
                    ? DateTime.ParseExact(paymentReservationInfo.Timestamp, "yyyyMMddHHmmss",
                        CultureInfo.InvariantCulture).ToUniversalTime()
                    : DateTime.UtcNow
            };
        }

        /// <summary>
        /// Amount1 is held in minor units, so 12345 is shown as 123.45 kr.
        /// </summary>
        public override string ToString()
        {
            return $"{GetType().Name} (Amount {(decimal) _taa.Amount1 / 100} kr)";
        }
    }
}

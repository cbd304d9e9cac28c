/*
 * Sends a transfer-amount request of type NormalPayment for the given amount, waits for the first
 * local-mode event on the terminal's event stream, and turns it into a PaymentReversalResult.
 * Error events end the wait and are rethrown. Every exception becomes a failed CommandResult
 * carrying an ErrorCondition. No print text is collected and no transaction token is produced.
 */
extern alias baxi_alias;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TORMEVEL.Integrations.Nets.Protocols.Baxi.Extensions;
using TORMEVEL.Integrations.Nets.Protocols.Baxi.Requests;
using TORMEVEL.Integrations.Nets.Protocols.Results;
using log4net;

namespace TORMEVEL.Integrations.Nets.Protocols.Baxi.Commands
{
    using BBS.BAXI;
    public class PaymentReversalCommand : Command, ICommand
    {
        readonly NetsTerminalClient _baxiClient;
        readonly TransferAmountArgs _taa;
        readonly ILog _log = LogManager.GetLogger(typeof(PaymentReversalCommand));

        public PaymentReversalCommand(NetsTerminalClient baxiClient, decimal amount, TimeSpan timeout)
            : base(timeout)
        {
            _baxiClient = baxiClient;
            // Amount1 holds hundredths and the int cast truncates, so 50.999 is sent as 5099.
            _taa = new TransferAmountArgs
            {
                OperID = "0000",
                Amount1 = (int)(amount * 100),                                // Authorized amount (swedish krones, swedish ören) Accuracy 0 decimals 
                Type1 = (byte)PaymentType.NormalPayment,                      // 52 Payment authorization, 50 Payment, 124 Refund

                Amount2 = 0,                                                  // Cashback Amount (swedish krones, swedish ören)
                Type2 = 48,                                                   // 48 No cashback requested, 49 Cashback requested

                Amount3 = 0,                                                  // Gratuity (swedish krones, swedish ören)
                Type3 = 48,                                                   // 48 No Gratuity, 49 Fixed, 50 Percentage

                HostData = string.Empty,                                      // Lengths: P103:26 P104:24 P105:22

                ArticleDetails = string.Empty,                                // Can be used to pre-enter goods data, max length 85 characters

                PaymentConditionCode = string.Empty,                          // Deferred payment plans, Lengths: P106:4 P107:4 P108:4 P109:6 P110:4 P111:25

                AuthCode = string.Empty,
                OptionalData = string.Empty,
            };
        }

        public async override Task<ICommandResult> ExecuteAsync()
        {
            ICommandResult result = null;

            try
            {

                _log.Debug($"Sending payment reversal request ({_taa.Amount1 / 100m})");
                var events = (await _baxiClient.SendAsync(_taa).ConfigureAwait(false));

                BaxiErrorEventArgs errorEvent = null;

                // Local-mode events are taken only until the first error event, and that error
                // ends the wait below.
                var baxiErrors = events.OfType<BaxiErrorEventArgs>();
                var baxiEvents = events.OfType<LocalModeEventArgs>().TakeUntil(baxiErrors);

                _log.Debug($"Payment reversal request sent, waiting for response (timeout {Timeout}");
                // The subscription is made before the wait, so errorEvent is already set when an
                // error completes the local-mode stream.
                using (baxiErrors.Subscribe(e => errorEvent = e))
                {
                    // Timeout raises TimeoutException if no local-mode event arrives by DueTime,
                    // and the catch maps it to ErrorCondition.Timeout.
                    var paymentReversalInfo = await baxiEvents.Timeout(DueTime).FirstOrDefaultAsync();

                    if (errorEvent != null)
                    {
                        throw new BaxiCommandException(errorEvent.ErrorCode, errorEvent.ErrorString);
                    }

                    // Unknown is treated as lost communication, not as a terminal answer.
                    if (paymentReversalInfo.Result == (int)LocalModeResult.Unknown)
                    {
                        throw new BaxiCommandException(paymentReversalInfo.Result, "Lost communication with terminal");
                    }

                    result = CreateResult(paymentReversalInfo);
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Payment reversal request failed due to {ex.Message}", ex);
                var condition = ErrorCondition.Undefined;

                // The checks run in order and the first match wins. Anything else, such as a
                // malformed timestamp, maps to Undefined.
                if (ex is InvalidOperationException)
                {
                    condition = ErrorCondition.DeviceOut;
                }
                else if (ex is BaxiCommandException exception)
                {
                    condition = exception.AsErrorCondition();
                }
                else if (ex is TimeoutException)
                {
                    condition = ErrorCondition.Timeout;
                }

                _log.Debug($"Converted {ex.GetType()} :: {(ex is BaxiCommandException ? $"[{((BaxiCommandException)ex).ErrorCode}] - " : "")} \"{ex.Message}\" to error condition {condition}");

                // The failure is returned rather than thrown.
                result = CommandResult<PaymentReversalResult>.Failure(condition);
            }
            finally
            {
                // Logs the outcome on both paths.
                _log.Debug(result);
            }

            return result;
        }

        /// <summary>
        /// A null event gives a null result. ReversedAmount is the requested amount only when
        /// Result is 0 and otherwise 0: Amount1 5099 with Result 0 reports 50.99. The timestamp is
        /// parsed as yyyyMMddHHmmss local time and converted to UTC, or replaced by the current UTC
        /// time when it is empty.
        /// </summary>
        public PaymentReversalResult CreateResult(LocalModeEventArgs paymentReversalInfo)
        {
            if (paymentReversalInfo == null)
            {
                return null;
            }

            var result = new PaymentReversalResult
            {
                Success = paymentReversalInfo.Result == 0,
                Error = paymentReversalInfo.Error(),
                ReversedAmount = paymentReversalInfo.Result == 0 ? _taa.Amount1 / 100m : 0,
                TransactionId = paymentReversalInfo.StanAuth,
                UtcTimestamp =!string.IsNullOrEmpty(paymentReversalInfo.Timestamp)
                    ? DateTime.ParseExact(paymentReversalInfo.Timestamp, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime()
                    : DateTime.UtcNow,
            };

            return result;
        }

        public override string ToString()
        {
            return $"{GetType().Name} (Amount {_taa.Amount1 / 100m} kr)";
        }
    }
}

/*
 * Sends one transfer-amount request to the terminal for the given amount with transaction type 52,
 * then waits on the returned event stream for the first local-mode event, collecting printed text
 * along the way. Error events end the wait and are rethrown. Every exception is caught and mapped
 * to an ErrorCondition inside a failed CommandResult, so none escapes ExecuteAsync. A result with
 * code 0 also carries a JSON transaction token built from the request amount, the terminal's
 * StanAuth, the timestamp and optional data.
 */
extern alias baxi_alias;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TORMEVEL.Integrations.Nets.Protocols.Baxi.Extensions;
using TORMEVEL.Integrations.Nets.Protocols.Results;
using log4net;
using Newtonsoft.Json;

namespace TORMEVEL.Integrations.Nets.Protocols.Baxi.Commands
{
    using BBS.BAXI;
    /// <summary>
    /// The request arguments are built once in the constructor, so each ExecuteAsync call resends
    /// the same amount and codes.
    /// </summary>
    public class PaymentReservationCommand : Command, ICommand
    {
        readonly NetsTerminalClient _baxiClient;
        readonly TransferAmountArgs _taa;
        readonly ILog _log = LogManager.GetLogger(typeof(PaymentCommand));

        public PaymentReservationCommand(NetsTerminalClient baxiClient, decimal amount, TimeSpan timeout)
            : base(timeout)
        {
            _baxiClient = baxiClient;
            // Amount1 is in hundredths and the int cast truncates: an amount of 12.345 becomes
            // 1234, which the logs and result show as 12.34 through Amount1 / 100m.
            _taa = new TransferAmountArgs
            {
                OperID = "0000",
                Amount1 = (int)(amount * 100),                  // Authorized amount (swedish krones, swedish ören)
                Type1 = 52,                                     // 52 Payment authorization, 50 Payment, 124 Refund

                Amount2 = 0,                                    // Cashback Amount (swedish krones, swedish ören)
                Type2 = 48,                                     // 48 No cashback requested, 49 Cashback requested

                Amount3 = 0,                                    // Gratuity (swedish krones, swedish ören)
                Type3 = 48,                                     // 48 No Gratuity, 49 Fixed, 50 Percentage

                HostData = string.Empty,                        // Lengths: P103:26 P104:24 P105:22

                ArticleDetails = string.Empty,                  // Can be used to pre-enter goods data, max length 85 characters

                PaymentConditionCode = string.Empty,            // Deferred payment plans, Lengths: P106:4 P107:4 P108:4 P109:6 P110:4 P111:25

                AuthCode = "ABC",                               // Authorized by other system (eg. FCC etc).
            };
        }

        public async override Task<ICommandResult> ExecuteAsync()
        {
            ICommandResult result = null;

            try
            {
                _log.Debug($"Sending payment reservation request ({_taa.Amount1/100m})");
                // SendAsync yields an event stream, not a result, and the filtered views below
                // read from it.
                var events = (await _baxiClient.SendAsync(_taa).ConfigureAwait(false));

                var receipt = string.Empty;
                BaxiErrorEventArgs errorEvent = null;

                var baxiErrors = events.OfType<BaxiErrorEventArgs>();
                // The local-mode view ends at the first error event. The print-text view ends at
                // the first local-mode event, so receipt holds only text printed before the
                // result.
                var baxiEvents = events.OfType<LocalModeEventArgs>().TakeUntil(baxiErrors);
                var printTexts = events.OfType<PrintTextEventArgs>().TakeUntil(baxiEvents);

                _log.Debug($"Payment reservation request sent, waiting for response (timeout {Timeout}");
                // Both subscriptions are made before the wait, so an error that ends the
                // local-mode view is already recorded when errorEvent is checked.
                using (baxiErrors.Subscribe(e => errorEvent = e))
                using (printTexts.Subscribe(ev => receipt += ev.PrintText))
                {
                    // The Timeout operator turns a missing local-mode event by DueTime into a
                    // TimeoutException, which the catch maps to ErrorCondition.Timeout.
                    var paymentReservationInfo = await baxiEvents.Timeout(DueTime).FirstOrDefaultAsync();

                    // An error event takes precedence over any local-mode data that arrived.
                    if (errorEvent != null)
                    {
                        throw new BaxiCommandException(errorEvent.ErrorCode, errorEvent.ErrorString);
                    }

                    // A result code equal to LocalModeResult.Unknown is treated as a lost link,
                    // not as a terminal decision.
                    if (paymentReservationInfo.Result == (int)LocalModeResult.Unknown)
                    {
                        throw new BaxiCommandException(paymentReservationInfo.Result, "Lost communication with terminal");
                    }

                    result = CreateResult(paymentReservationInfo, receipt);
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Payment reservation request failed due to {ex.Message}", ex);
                var condition = ErrorCondition.Undefined;

                // The checks run in this order and the first match wins. Any other exception, such
                // as a FormatException from timestamp parsing in CreateResult, stays Undefined.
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

                // The failure is returned rather than thrown, so callers get a result object on
                // this path too.
                result = CommandResult<PaymentReservationResult>.Failure(condition);
            }
            finally
            {
                // Runs on both the success and the failure path.
                _log.Debug(result);
            }

            return result;
        }

        /// <summary>
        /// A null event gives a null result. AuthorizedAmount is taken from the request, not from
        /// the terminal reply, and StoreNumber is read from the collected receipt text.
        /// </summary>
        public PaymentReservationResult CreateResult(LocalModeEventArgs paymentReservationInfo, string receipt)
        {
            if (paymentReservationInfo == null)
            {
                return null;
            }

            // The timestamp is parsed as yyyyMMddHHmmss with no zone, so ToUniversalTime treats it
            // as local time. An empty timestamp falls back to the current UTC time.
            var result = new PaymentReservationResult
            {
                Success = paymentReservationInfo.Result == 0,
                Error = paymentReservationInfo.Error(),
                AuthorizedAmount = _taa.Amount1 / 100m,
                BankAgent = paymentReservationInfo.BankAgent,
                TerminalId = paymentReservationInfo.TerminalID,
                StoreNumber = receipt.GetStoreNumber(),
                TransactionId = paymentReservationInfo.StanAuth,
                Cvm = paymentReservationInfo.GetCvm(),

                CardInfo = new CardData
                {
                    Issuer = paymentReservationInfo.CardIssuerName,
                    MaskedPan = paymentReservationInfo.TruncatedPan,
                    CardEntryMode = paymentReservationInfo.GetCardEntryMode()
                },
                EmvInfo = new EmvData
                {
                    Aid = paymentReservationInfo.AID,
                    Tvr = paymentReservationInfo.TVR,
                    Tsi = paymentReservationInfo.TSI,
                    ResponseCode = paymentReservationInfo.ResponseCode,
                },
                UtcTimestamp = !string.IsNullOrEmpty(paymentReservationInfo.Timestamp)
                    ? DateTime.ParseExact(paymentReservationInfo.Timestamp, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime()
                    : DateTime.UtcNow,
            };

            // Only a result with code 0 gets a token. It holds the authorized amount, the StanAuth
            // as the original transaction id, the UTC timestamp and the terminal's optional data.
            if (result.Success)
            {
                result.TransactionToken = JsonConvert.SerializeObject(new NetsTransactionToken
                {
                    Amount = result.AuthorizedAmount,
                    OriginalTransactionId = result.TransactionId,
                    Timestamp = result.UtcTimestamp,
                    OptionalData = paymentReservationInfo.OptionalData
                });
            }
            return result;
        }

        /// <summary>
        /// The amount is shown in whole units, for example 1234 hundredths as 12.34 kr.
        /// </summary>
        public override string ToString()
        {
            return $"{GetType().Name} (Amount {_taa.Amount1/100m} kr)";
        }
    }
}

/*
 * Captures an earlier authorised card payment on a Nets terminal through the BAXI client. The
 * constructor deserializes the JSON token that PaymentCommand.CreateResult issues for a successful
 * payment. From its amount and optional data it builds an authorisation-completion transfer
 * request. ExecuteAsync sends that request and watches the returned event stream until an error
 * event arrives, a local-mode response arrives or DueTime passes. CreateResult turns the response
 * into a PaymentCaptureResult, and any exception after sending becomes a failed CommandResult with
 * a mapped ErrorCondition instead of propagating.
 */
using System;
using System.Globalization;
using System.Reactive.Linq;
using System.Threading.Tasks;
using BBS.BAXI;
using TORMEVEL.Integrations.Nets.Protocols.Results;
using Newtonsoft.Json;
using log4net;

namespace TORMEVEL.Integrations.Nets.Protocols.Baxi.Commands
{
    public class PaymentCaptureCommand : Command, ICommand
    {
        private readonly NetsTerminalClient _baxiClient;
        private readonly NetsTransactionToken _token;
        /// <summary>
        /// The request is built once in the constructor and reused by ExecuteAsync, CreateResult
        /// and ToString, which all read the amount back from Amount1.
        /// </summary>
        private readonly TransferAmountArgs _taa;
        private readonly ILog _log = LogManager.GetLogger(typeof(PaymentCaptureCommand));

        public PaymentCaptureCommand(NetsTerminalClient baxiClient, string transactionToken, TimeSpan timeout) : base(timeout)
        {
            _baxiClient = baxiClient;
            // The token string is the JSON from PaymentCommand, and a malformed string makes
            // JsonConvert throw here, before anything is sent.
            _token = JsonConvert.DeserializeObject<NetsTransactionToken>(transactionToken);

            // Amount1 is in minor units, so a token amount of 125.50 becomes 12550, and the int
            // cast truncates, so 12.345 gives 1234. Only the first amount slot carries a value.
            _taa = new TransferAmountArgs
            {
                OperID = "0000",
                Amount1 = (int)(_token.Amount * 100),
                Type1 = (byte)PaymentType.AuthorisationCompletion,
                Amount2 = 0,
                Type2 = (byte)'0',
                Amount3 = 0,
                Type3 = (byte)'0',
                HostData = string.Empty,
                ArticleDetails = string.Empty,
                PaymentConditionCode = string.Empty,
                AuthCode = "ABC",
                OptionalData = _token.OptionalData
                
            };
        }

        public override async Task<ICommandResult> ExecuteAsync()
        {
            ICommandResult result;

            _log.Debug(string.Format("Sending payment capture request ({0})", _taa.Amount1 / 100M));

            BaxiErrorEventArgs errorEvent = null;
            // Sending happens outside the try block, so an exception from SendAsync reaches the
            // caller instead of becoming a failure result.
            var obs = (await _baxiClient.SendAsync(_taa).ConfigureAwait(false));

            _log.Debug(string.Format("Payment capture request sent, waiting for response (timeout {0}", Timeout));
            
            try
            {
                // Each view filters the single event stream returned by SendAsync by event type.
                var errObs = obs.OfType<BaxiErrorEventArgs>();
                var responseObs = obs.OfType<LocalModeEventArgs>();
                var printTextObs = obs.OfType<PrintTextEventArgs>();

                // The sequence ends without a value when an error event arrives first, and it
                // throws TimeoutException if no response arrives within DueTime.
                var responseObsTimeout = 
                    responseObs
                    .TakeUntil(errObs)
                    .Timeout(DueTime);

                // The error subscription exists before the await, so errors raised while waiting
                // are recorded, and it is disposed when the block exits.
                using (errObs.Subscribe(e => errorEvent = e))
                {
                    var paymentCaptureInfo = await
                        responseObsTimeout
                            .FirstOrDefaultAsync();

                    // An error event takes precedence over any response and is rethrown so the
                    // catch block can map its code.
                    if (errorEvent != null)
                    {
                        throw new BaxiCommandException(errorEvent.ErrorCode, errorEvent.ErrorString);
                    }

                    // LocalModeResult.Unknown is treated as lost communication rather than as an
                    // ordinary unsuccessful capture.
                    if (paymentCaptureInfo.Result == (int)LocalModeResult.Unknown)
                    {
                        throw new BaxiCommandException(paymentCaptureInfo.Result, "Lost communication with terminal");
                    }

                    result = CreateResult(paymentCaptureInfo);
                }
            }
            catch (Exception exception)
            {
                _log.Warn("Payment capture request failed due to " + exception.Message, exception);

                // InvalidOperationException maps to DeviceOut, BaxiCommandException maps its own
                // code, and TimeoutException maps to Timeout. Anything else, such as a
                // FormatException from timestamp parsing in CreateResult, stays Undefined.
                var condition = ErrorCondition.Undefined;

                if (exception is InvalidOperationException)
                {
                    condition = ErrorCondition.DeviceOut;
                }
                else if (exception is BaxiCommandException)
                {
                    condition = (exception as BaxiCommandException).AsErrorCondition();
                }
                else if (exception is TimeoutException)
                {
                    condition = ErrorCondition.Timeout;
                }

                _log.Debug(string.Format("Converted {0} :: {1} \"{2}\" to error condition {3}",
                    exception.GetType(),
                    exception is BaxiCommandException ? $"[{(exception as BaxiCommandException).ErrorCode}] - " : String.Empty,
                    exception.Message,
                    condition));

                result = CommandResult<PaymentCaptureResult>.Failure(condition);
            }

            _log.Debug(result);

            return result;
        }

        /// <summary>
        /// Result code 0 means success, and any other code gives Success false and a captured
        /// amount of zero. The yyyyMMddHHmmss timestamp parses with unspecified kind, so
        /// ToUniversalTime treats it as local time, and the current UTC time is used when none is
        /// sent.
        /// </summary>
        public PaymentCaptureResult CreateResult(LocalModeEventArgs paymentCaptureInfo)
        {
            if (paymentCaptureInfo == null)
            {
                return null;
            }

            var result = new PaymentCaptureResult
            {
                Success = paymentCaptureInfo.Result == 0,
                Error = paymentCaptureInfo.Error(),
                CapturedAmount = paymentCaptureInfo.Result == 0 ? _taa.Amount1 / 100M : decimal.Zero,
                TransactionId = paymentCaptureInfo.StanAuth,
                UtcTimestamp = !String.IsNullOrEmpty(paymentCaptureInfo.Timestamp) ? DateTime.ParseExact(paymentCaptureInfo.Timestamp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture).ToUniversalTime() : DateTime.UtcNow
            };
            

            return result;
        }

        /// <summary>
        /// The amount is shown in major units, so an Amount1 of 12550 prints as 125.5 in the
        /// current culture's format.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} (Amount {1} kr)", GetType().Name, _taa.Amount1 / 100M);
        }


    }
}

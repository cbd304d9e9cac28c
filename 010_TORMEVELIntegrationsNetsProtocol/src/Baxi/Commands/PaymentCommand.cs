/*
 * Runs a normal card payment on a Nets terminal through the BAXI client and, on success, issues
 * the JSON transaction token that PaymentCaptureCommand later deserializes to capture the payment.
 * The constructor fixes the amount in minor units in a transfer request. ExecuteAsync sends the
 * request, then records error events and collects receipt print text while waiting up to DueTime
 * for the first local-mode response. CreateResult combines that response with the receipt into a
 * PaymentResult. Exceptions after sending become a failed CommandResult with a mapped
 * ErrorCondition.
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
    public class PaymentCommand : Command, ICommand
    {
        private readonly NetsTerminalClient _baxiClient;
        private readonly TransferAmountArgs _taa;
        private readonly ILog _log = LogManager.GetLogger(typeof(PaymentCommand));

        public PaymentCommand(NetsTerminalClient baxiClient, decimal amount, TimeSpan timeout) : base(timeout)
        {
            _baxiClient = baxiClient;

            // Amount1 holds minor units, so 99.95 becomes 9995, and the cast drops any fraction of
            // a minor unit. Unlike the capture request, no OptionalData is set here.
            _taa = new TransferAmountArgs
            {
                OperID = "0000",
                Amount1 = (int)(amount * 100.0M),
                Type1 = (byte)PaymentType.NormalPayment,
                Amount2 = 0,
                Type2 = (byte)'0',
                Amount3 = 0,
                Type3 = (byte)'0',
                HostData = string.Empty,
                ArticleDetails = string.Empty,
                PaymentConditionCode = string.Empty,
                AuthCode = string.Empty
            };
        }

        public override async Task<ICommandResult> ExecuteAsync()
        {
            ICommandResult result;

            _log.Debug(string.Format("Sending payment request ({0})", _taa.Amount1 / 100M));

            // The print-text subscription below fills this string, and CreateResult receives it
            // both as the receipt and as the source of the store number.
            var receipt = string.Empty;
            BaxiErrorEventArgs errorEvent = null;
            // Sending happens outside the try block, so an exception from SendAsync reaches the
            // caller rather than being converted to a failure result.
            var obs = (await _baxiClient.SendAsync(_taa).ConfigureAwait(false));

            _log.Debug(string.Format("Payment request sent, waiting for response (timeout {0}", Timeout));
            
            try
            {
                var errObs = obs.OfType<BaxiErrorEventArgs>();
                var responseObs = obs.OfType<LocalModeEventArgs>();
                var printTextObs = obs.OfType<PrintTextEventArgs>();


                // The sequence ends without a value if an error event arrives first, and it throws
                // TimeoutException if no response arrives within DueTime.
                var responseObsTimeout = 
                    responseObs
                    .TakeUntil(errObs)
                    .Timeout(DueTime);

                // Both subscriptions exist before the await, so events raised while waiting are
                // seen. Print text is appended only until the first response event, and both
                // subscriptions are disposed when the block exits.
                using (errObs.Subscribe(e => errorEvent = e))
                using (printTextObs
                    .TakeUntil(responseObs.TakeUntil(errObs))
                    .Subscribe(ev => receipt += ev.PrintText))
                {
                    var paymentInfo = await
                        responseObsTimeout
                            .FirstOrDefaultAsync();

                    // An error event overrides any response and is rethrown so the catch block
                    // maps its code.
                    if (errorEvent != null)
                    {
                        throw new BaxiCommandException(errorEvent.ErrorCode, errorEvent.ErrorString);
                    }

                    // LocalModeResult.Unknown is reported as lost communication rather than as an
                    // ordinary declined payment.
                    if (paymentInfo.Result == (int)LocalModeResult.Unknown)
                    {
                        throw new BaxiCommandException(paymentInfo.Result, "Lost communication with terminal");
                    }

                    result = CreateResult(paymentInfo, receipt);
                }
            }
            catch (Exception exception)
            {
                _log.Warn("Payment request failed due to " + exception.Message, exception);

                // InvalidOperationException gives DeviceOut, BaxiCommandException maps its own
                // code, and TimeoutException gives Timeout. Other exceptions, such as a
                // FormatException from parsing the timestamp in CreateResult, stay Undefined.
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

                result = CommandResult<PaymentResult>.Failure(condition);
            }

            _log.Debug(result);

            return result;
        }

        /// <summary>
        /// Success means result code 0, but Amount is the requested amount whatever the outcome.
        /// The timestamp is parsed from yyyyMMddHHmmss without any UTC conversion, unlike the
        /// capture command, and stays null when the terminal sends none. Returns null for a null
        /// response.
        /// </summary>
        public PaymentResult CreateResult(LocalModeEventArgs paymentInfo, string receipt)
        {
            if (paymentInfo == null)
            {
                return null;
            }

            var result = new PaymentResult
        {
            Success = paymentInfo.Result == 0,
            Error = paymentInfo.Error(),
            Amount = _taa.Amount1 / 100M,
            BankAgent = paymentInfo.BankAgent,
            TerminalId = paymentInfo.TerminalID,
            StoreNumber = receipt.GetStoreNumber(),
            ReferenceNumber = paymentInfo.StanAuth,
            Timestamp = !String.IsNullOrEmpty(paymentInfo.Timestamp)
                    ? DateTime.ParseExact(paymentInfo.Timestamp, "yyyyMMddHHmmss",
                        CultureInfo.InvariantCulture)
                    : (DateTime?)null
            ,
            
            Cvm = paymentInfo.GetCvm(),
            CardInfo = new CardData
            {
                Issuer = paymentInfo.CardIssuerName,
                MaskedPan = paymentInfo.TruncatedPan,
                CardEntryMode = paymentInfo.GetCardEntryMode()
            },
            EmvInfo = new EmvData
            {
                Aid = paymentInfo.AID,
                Tvr = paymentInfo.TVR,
                Tsi = paymentInfo.TSI,
                ResponseCode = paymentInfo.ResponseCode
            },
            TransactionReceipt = receipt
        };

            // Only a successful payment gets a token. It records amount, reference number,
            // timestamp (current UTC time if none was parsed) and the terminal's optional data,
            // which PaymentCaptureCommand reads back to build its completion request.
            if (result.Success)
            {
                var tokenObj = new NetsTransactionToken
                {
                    Amount = result.Amount,
                    OriginalTransactionId = result.ReferenceNumber,
                    Timestamp = result.Timestamp ?? DateTime.UtcNow,
                    OptionalData = paymentInfo.OptionalData
                };

                var token = JsonConvert.SerializeObject(tokenObj);
                result.TransactionToken = token;
            }

            return result;
        }

        /// <summary>
        /// The amount is shown in major units, so an Amount1 of 9995 prints as 99.95 in the current
        /// culture's format.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} (Amount {1} kr)", GetType().Name, _taa.Amount1 / 100M);
        }
    }
}

/*
 * Sends a payment-capture message through the terminal client and waits on the returned message
 * stream for the first payment-response body within the command's due time. If no response arrives
 * in time, it sends an abort request tied to the original message, then waits up to five more
 * seconds for a response. A response is mapped to a PaymentCaptureResult. Any exception, including
 * a second timeout, is logged and turned into a failed command result whose error condition
 * depends on the exception type.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests;
using TORMEVEL.Integrations.WestPay.Protocols.Results;
using log4net;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Commands
{
    internal class PaymentCaptureCommand : Command, ICommand
    {
        private readonly WestTerminalClient _messageClient;

        private readonly IEpasMessageFactory _messageFactory;

        private readonly PaymentCaptureRequest _captureRequest;

        private readonly ILog _log = LogManager.GetLogger(typeof(PaymentCaptureCommand));

        public PaymentCaptureCommand(WestTerminalClient messageClient, IEpasMessageFactory messageFactory,
            PaymentCaptureRequest captureRequest, TimeSpan timeout)
            : base(timeout)
        {
            _messageClient = messageClient;
            _messageFactory = messageFactory;
            _captureRequest = captureRequest;
        }

        public override async Task<ICommandResult> ExecuteAsync()
        {
            IDisposable messageSubscription = null;
            // Built before the try block, so an exception from the factory is not converted into a
            // failure result. The message is kept so the abort path can reuse its header's
            // ServiceID.
            var captureMessage = _messageFactory.CreateFromRequest(_captureRequest);

            try
            {
                _log.Debug("Sending payment capture request");

                var messageReceipts = await _messageClient.SendAsync(captureMessage).ConfigureAwait(false);
                _log.Debug($"Payment capture request message sent, waiting for response (timeout {Timeout})");

                // Only payment-response bodies are considered; any other message type on the
                // stream is ignored.
                var bodies = messageReceipts.WithBodyOfType<PaymentResponseType>();

                PaymentResponseType captureResponse;
                try
                {
                    // FirstAsync completes on the first matching body. If none arrives before
                    // DueTime, which is inherited from Command, a TimeoutException is thrown and
                    // handled by the abort path below.
                    captureResponse = await bodies
                        .Timeout(DueTime)
                        .FirstAsync();
                    _log.Debug("Received payment capture response, processing the result");
                }
                catch (TimeoutException e)
                {
                    _log.Warn("Payment capture request timed out, attempting to abort request");

                    // The abort carries the original message's ServiceID and the request's
                    // category, so the terminal can match it to the pending capture; the timeout
                    // text serves as the reason.
                    var abortRequest = new AbortRequest(
                        captureMessage.MessageHeader.ServiceID,
                        _captureRequest.Category,
                        e.Message);

                    _log.Debug("Aborting payment capture request...");
                    var abortMessage = _messageFactory.CreateFromRequest(abortRequest);
                    await _messageClient.SendAsync(abortMessage).ConfigureAwait(false);

                    // This is a fresh wait with an absolute deadline five seconds from now. A
                    // TimeoutException here escapes the inner catch and reaches the outer one,
                    // becoming ErrorCondition.Timeout.
                    bodies = messageReceipts.WithBodyOfType<PaymentResponseType>()
                        .Timeout(DateTimeOffset.Now.Add(TimeSpan.FromSeconds(5)));

                    captureResponse = await bodies
                        .FirstAsync();
                }

                return CreateCaptureResult(captureResponse);
            }
            catch (Exception e)
            {
                _log.Warn($"Payment capture request failed due to {e.Message}", e);
                var error = ErrorCondition.Undefined;

                // InvalidOperationException, which Rx FirstAsync raises when the stream ends with
                // no element, and IOException both map to DeviceOut. Any type not checked here
                // stays Undefined.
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

                _log.Debug($"Converted {e.GetType()} to payment capture result with error condition {error}", e);

                return CommandResult<PaymentCaptureResult>.Failure(error);
            }
            finally
            {
                messageSubscription?.Dispose();
            }
        }

        private static PaymentCaptureResult CreateCaptureResult(PaymentResponseType captureResponse)
        {
            // The TryParse return value is ignored, so a null or unrecognised string leaves
            // condition at default(EpasErrorCondition).
            Enum.TryParse(captureResponse?.Response?.ErrorCondition, out EpasErrorCondition condition);
            // Success needs Result to equal exactly "Success". A missing amount becomes -1, and a
            // missing timestamp falls back to the current UTC time.
            return new PaymentCaptureResult
            {
                Success = captureResponse?.Response?.Result == "Success",
                Error = condition.AsErrorCondition(),
                CapturedAmount =
                    captureResponse?.PaymentResult?.AmountsResp?.AuthorizedAmount ?? decimal.MinusOne,
                TransactionId = captureResponse?.POIData?.POITransactionID.TransactionID,
                UtcTimestamp = captureResponse?.POIData?.POITransactionID?.TimeStamp.ToUniversalTime() ?? DateTime.UtcNow
            };
        }

    }
}

/*
 * Cancels an earlier payment on the terminal by sending a reversal built from a
 * PaymentAnnulmentRequest and turning the reply into a PaymentAnnulmentResult. ExecuteAsync sends
 * the envelope and waits for the first reversal response until DueTime. On that first timeout it
 * sends an abort for the same service ID and keeps listening on the original response stream for
 * five more seconds. CreateAnnulmentResult fills the result from the response and takes the amount
 * from the request's token when the terminal states none. Any exception ends as a failure result
 * with a mapped error condition.
 */
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests;
using TORMEVEL.Integrations.WestPay.Protocols.Results;
using log4net;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Commands
{
    internal class PaymentAnnulmentCommand : Command, ICommand
    {
        private readonly WestTerminalClient _messageClient;
        private readonly IEpasMessageFactory _messageFactory;
        private readonly PaymentAnnulmentRequest _annulmentRequest;
        private readonly ILog _log = LogManager.GetLogger(typeof(PaymentAnnulmentCommand));

        public PaymentAnnulmentCommand(WestTerminalClient messageClient, IEpasMessageFactory messageFactory, PaymentAnnulmentRequest annulmentRequest, TimeSpan timeout)
            : base(timeout)
        {
            _messageClient = messageClient;
            _messageFactory = messageFactory;
            _annulmentRequest = annulmentRequest;
        }

        public override async Task<ICommandResult> ExecuteAsync()
        {
            var reversalEnvelope = _messageFactory.CreateFromRequest<ReversalRequestType>(_annulmentRequest);

            PaymentAnnulmentResult annulmentResult;
            try
            {
                _log.Debug("Sending payment annulment request");

                var observable = await _messageClient.SendAsync(reversalEnvelope)
                    .ConfigureAwait(false);

                _log.Debug($"Payment annulment request message sent, waiting for response (timeout {Timeout})");
                var timeoutObservable = observable.WithBodyOfType<ReversalResponseType>();

                ReversalResponseType annulmentResponse;
                try
                {
                    // FirstAsync throws InvalidOperationException if the stream completes without
                    // a reversal body, and the outer catch maps that to DeviceOut.
                    annulmentResponse = await timeoutObservable
                        .Timeout(DueTime)
                        .FirstAsync();

                    _log.Debug("Received payment annulment response, processing the result");
                }
                catch (TimeoutException e)
                {
                    _log.Warn($"Payment annulment request timed out, attempting to abort request");
                    // The abort carries the reversal's own service ID from the envelope header and
                    // the request's category, with the timeout message as its reason.
                    var abort = new AbortRequest(reversalEnvelope.MessageHeader.ServiceID, _annulmentRequest.Category, e.Message);

                    _log.Debug($"Aborting payment annulment request...");
                    var abortEnvelope = _messageFactory.CreateFromRequest<AbortRequestType>(abort);
                    await _messageClient.SendAsync(abortEnvelope).ConfigureAwait(false);

                    // The reply stream of the abort send is not awaited. The code goes back to the
                    // original observable, now with an absolute deadline five seconds from now. If
                    // that also times out, the second TimeoutException reaches the outer catch and
                    // becomes ErrorCondition.Timeout.
                    timeoutObservable = observable.WithBodyOfType<ReversalResponseType>().Timeout(DateTimeOffset.Now.Add(TimeSpan.FromSeconds(5)));
                    annulmentResponse = await timeoutObservable.FirstAsync();
                }

                annulmentResult = CreateAnnulmentResult(annulmentResponse, _annulmentRequest.Token.AuthorizedAmount);
            }
            catch (Exception e)
            {
                _log.Warn($"Payment annulment request failed due to {e.Message}", e);

                var error = ErrorCondition.Undefined;
                // InvalidOperationException and IOException give DeviceOut, TimeoutException gives
                // Timeout, and all others give Undefined.
                switch (e)
                {
                    case InvalidOperationException _:
                    case System.IO.IOException _:
                        error = ErrorCondition.DeviceOut;
                        break;
                    case TimeoutException _:
                        error = ErrorCondition.Timeout;
                        break;
                }

                _log.Debug($"Converted {e.GetType()} to payment annulment result with error condition {error}", e);
                annulmentResult = CommandResult<PaymentAnnulmentResult>.Failure(error);
            }

            return annulmentResult;
        }

        /// <summary>
        /// Success needs the response's Result to equal "Success" exactly. Amount prefers the
        /// terminal's ReversedAmount: for example, a token authorized for 250.00 and a response
        /// with ReversedAmountSpecified false yields Amount 250.00. UtcTimestamp converts the
        /// terminal's timestamp to UTC and falls back to DateTime.Now when POIData or its
        /// transaction ID is missing.
        /// </summary>
        private static PaymentAnnulmentResult CreateAnnulmentResult(ReversalResponseType annulmentResponse, decimal authorizedAmount)
        {
            Enum.TryParse<EpasErrorCondition>(annulmentResponse?.Response?.ErrorCondition, out var error);
            var result = new PaymentAnnulmentResult
            {
                Success = annulmentResponse?.Response?.Result == "Success",
                Error = error.AsErrorCondition(),
                Amount = annulmentResponse.ReversedAmountSpecified ? annulmentResponse.ReversedAmount : authorizedAmount,
                TransactionId = annulmentResponse?.POIData?.POITransactionID.TransactionID,
                UtcTimestamp = annulmentResponse?.POIData?.POITransactionID?.TimeStamp.ToUniversalTime() ?? DateTime.Now
            };
            return result;
        }
    }
}

/*
 * Runs a reconciliation exchange: builds a message from the request, sends it through the client,
 * then watches the inbound stream for print requests and the reconciliation response. The first
 * response within the timeout becomes a ReconciliationResult, and any thrown exception becomes a
 * failure result whose error condition depends on the exception type.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests;
using TORMEVEL.Integrations.WestPay.Protocols.Results;
using log4net;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Commands
{
    public class ReconciliationCommand : Command, ICommand
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(PaymentCommand));
        
        private readonly WestTerminalClient _messageClient;
        private readonly IEpasMessageFactory _messageFactory;
        private readonly ReconciliationRequest _request;

        public ReconciliationCommand(
            WestTerminalClient messageClient, 
            IEpasMessageFactory messageFactory, 
            ReconciliationRequest request,
            TimeSpan timeout
        ) : base(timeout)
        {
            _messageClient = messageClient;
            _messageFactory = messageFactory;
            _request = request;
        }

        public override async Task<ICommandResult> ExecuteAsync()
        {
            // Set from inside the subscription below; it stays null if no print request arrives
            // before the response.
            PrintRequestType receipt = null;

            var message = _messageFactory.CreateFromRequest(_request);

            try
            {
                _log.Debug("Sending reconciliation request");

                var inbound = await _messageClient
                    .SendAsync(message).ConfigureAwait(false);

                _log.Debug($"Reconciliation request was sent, awaiting response (timeout {Timeout})");

                var receipts = inbound.WithBodyOfType<PrintRequestType>();
                
                var responses = inbound.WithBodyOfType<ReconciliationResponseType>();
                
                // TakeUntil ends the receipt subscription once a response appears, so later print
                // requests cannot overwrite the receipt; the using disposes it when the try block
                // exits on any path.
                using var sub = receipts
                    .TakeUntil(responses)
                    .Subscribe(m => receipt = m);
                
                // Timeout throws TimeoutException if no response arrives within DueTime, and the
                // catch maps that to ErrorCondition.Timeout.
                var response = await responses
                    .Timeout(DueTime)
                    .FirstAsync();
                
                return CreateResult(response, receipt);
            }
            catch (Exception e)
            {
                var error = ErrorCondition.Undefined;

                // The three tested types are unrelated classes, so at most one check matches; any
                // other exception stays Undefined.
                if (e is InvalidOperationException)
                    error = ErrorCondition.DeviceOut;
                
                if (e is System.IO.IOException)
                    error = ErrorCondition.DeviceOut;
                
                if (e is TimeoutException)
                    error = ErrorCondition.Timeout;
                
                _log.Debug($"Converted {e.GetType()} to payment result with error condition {error}", e);

                return CommandResult<ReconciliationResult>.Failure(error);
            }
        }

        private static ReconciliationResult CreateResult(
            ReconciliationResponseType reconciliationResponse, 
            PrintRequestType receipt
        )
        {
            // A null string or one matching no member name makes TryParse leave condition at its
            // default, None.
            Enum.TryParse(reconciliationResponse.Response?.ErrorCondition, out EpasErrorCondition condition);

            // Success requires the exact Result text Success; any other text or a missing Response
            // gives false.
            var result = new ReconciliationResult
            {
                Success = reconciliationResponse?.Response?.Result == "Success",
                Error = condition.AsErrorCondition(),
            };
            
            return result;
        }
    }
}

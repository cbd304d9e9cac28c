/*
 * Sends a login request and derives the terminal status from what comes back. An Initialised event
 * notification counts as success on its own and ends the wait; otherwise the first login response
 * within the timeout becomes a StatusResult. Exceptions become failure results whose error
 * condition depends on the exception type.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests;
using TORMEVEL.Integrations.WestPay.Protocols.Results;
using log4net;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Commands
{
    public class StatusUpdateCommand : Command, ICommand
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(StatusUpdateCommand));
        
        private readonly WestTerminalClient _client;
        private readonly IEpasMessageFactory _messageFactory;
        private readonly LoginRequest _request;

        public StatusUpdateCommand(
            WestTerminalClient client, 
            IEpasMessageFactory messageFactory, 
            LoginRequest request,
            TimeSpan timeout
        ) : base(timeout)
        {
            _client = client;
            _messageFactory = messageFactory;
            _request = request;
        }
        
        public override async Task<ICommandResult> ExecuteAsync()
        {
            var message = _messageFactory.CreateFromRequest(_request);

            try
            {
                _log.Debug("Sending login request");
                
                var inbound = await _client.SendAsync(message).ConfigureAwait(false);
                
                _log.Debug($"Login request was sent, awaiting response (timeout {Timeout})");
                
                // Set by the notification subscription and checked after the wait to decide
                // whether the login response is ignored.
                var dtrSignaled = false;

                // Only notifications whose EventToNotify is exactly Initialised count, and the
                // subscription is made before the wait so the flag can be set while it runs.
                var notifications = inbound.WithBodyOfType<EventNotificationType>()
                    .Where(ev => ev.EventToNotify == "Initialised");
                
                using var notificationSub = notifications
                    .Subscribe(ev =>
                    {
                        dtrSignaled = true;
                    });

                // TakeUntil completes the stream when an Initialised notification arrives, so
                // FirstOrDefaultAsync can yield null instead of a response; Timeout throws if
                // neither arrives within DueTime.
                var response = await inbound
                    .TakeUntil(notifications)
                    .WithBodyOfType<LoginResponseType>()
                    .Timeout(DueTime)
                    .FirstOrDefaultAsync();

                // Checked before response is read, because response can be null when the
                // notification ended the wait.
                if (dtrSignaled)
                {
                    _log.Debug("DTR signaled, will not await login response...");

                    return new StatusResult
                    {
                        Success = true,
                        Error = ErrorCondition.None,
                    };
                }

                // A null string or one matching no member name leaves error at its default, None.
                var allowed = Enum.TryParse(response.Response?.ErrorCondition, out EpasErrorCondition error);
                
                return new StatusResult
                {
                    Success = response.Response?.Result == "Success",
                    Error = error.AsErrorCondition(),
                };
            }
            catch (Exception e)
            {
                _log.Warn($"Login request failed due to {e.Message}", e);

                var error = ErrorCondition.Undefined;

                // This uses the same mapping as reconciliation: invalid-operation and I/O
                // exceptions become DeviceOut, TimeoutException becomes Timeout, and anything else
                // stays Undefined.
                if (e is InvalidOperationException)
                    error = ErrorCondition.DeviceOut;
                
                if (e is System.IO.IOException)
                    error = ErrorCondition.DeviceOut;
                
                if (e is TimeoutException)
                    error = ErrorCondition.Timeout;
                
                _log.Debug($"Converted {e.GetType()} to login result with error condition {error}", e);
                
                return CommandResult<StatusResult>.Failure(error);
            }
        }
    }
}

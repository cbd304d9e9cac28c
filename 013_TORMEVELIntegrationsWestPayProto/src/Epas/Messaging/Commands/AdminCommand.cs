/*
 * Sends one administrative service request to the terminal and turns the reply, or the failure,
 * into a status result. The constructors either build or take an AdminRequest. ExecuteAsync wraps
 * the request in an envelope through the message factory and sends it on the client. It then waits
 * on the returned observable for the first admin response body, up to the base class's DueTime.
 * Every exception is caught and mapped to an error condition, so callers get a result instead of
 * an exception.
 */
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests;
using TORMEVEL.Integrations.WestPay.Protocols.Results;
using log4net;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Commands
{
    internal class AdminCommand : Command, ICommand
    {
        private readonly WestTerminalClient _client;
        private readonly IEpasMessageFactory _messageFactory;
        private readonly AdminRequest _request;
        private readonly ILog _log = LogManager.GetLogger(typeof(AdminCommand));

        /// <summary>
        /// Convenience overload that wraps the service in a new AdminRequest and chains to the
        /// other constructor.
        /// </summary>
        public AdminCommand(WestTerminalClient client, IEpasMessageFactory messageFactory, AdminRequest.AdminService adminService, TimeSpan timeout)
            : this(client, messageFactory, new AdminRequest(adminService), timeout)
        { }

        public AdminCommand(WestTerminalClient messageClient, IEpasMessageFactory messageFactory, AdminRequest request, TimeSpan timeout)
            : base(timeout)
        {
            _client = messageClient;
            _messageFactory = messageFactory;
            _request = request;
        }

        public override async Task<ICommandResult> ExecuteAsync()
        {
            ICommandResult result;
            IEpasMessageEnvelope statusEnvelope;
            statusEnvelope = _messageFactory.CreateFromRequest<AdminRequestType>(_request);
            try
            {
                AdminResponseType statusResponse;
                _log.Debug($"Sending admin request ({_request.Body.ServiceIdentification.Value})");
                var observable = await _client.SendAsync(statusEnvelope)
                    .ConfigureAwait(false);

                _log.Debug($"Admin request was sent, awaiting response (timeout {Timeout})");
                // FirstOrDefaultAsync yields null if the stream completes with no admin response.
                // Timeout raises TimeoutException if none arrives by DueTime.
                statusResponse = await observable.WithBodyOfType<AdminResponseType>()
                    .Timeout(DueTime)
                    .FirstOrDefaultAsync();

                // If the response is null or the text is not an enum name, TryParse fails and
                // leaves error at the enum default. Success is then false and that default value
                // is what gets mapped.
                Enum.TryParse<EpasErrorCondition>(statusResponse?.Response?.ErrorCondition, out var error);
                result = new Results.StatusResult
                {
                    Success = statusResponse?.Response?.Result == "Success",
                    Error = error.AsErrorCondition()
                };
            }
            catch (Exception e)
            {
                _log.Warn($"Admin request failed due to {e.Message}", e);

                var error = ErrorCondition.Undefined;
                // InvalidOperationException and IOException become DeviceOut, TimeoutException
                // becomes Timeout, and anything else stays Undefined.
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

                _log.Debug($"Converted {e.GetType()} to login result with error condition {error}", e);
                result = CommandResult<StatusResult>.Failure(error);
            }

            return result;
        }
    }
}

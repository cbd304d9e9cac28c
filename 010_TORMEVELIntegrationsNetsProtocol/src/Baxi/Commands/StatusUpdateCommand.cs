/*
 * Probes the terminal's status by sending it a clear-print-buffer admin request and waiting for a
 * local-mode reply on the observable the client returns. An error event, a timeout, or a missing
 * or rejected reply each become an exception inside one try block. The catch maps that exception
 * to an ErrorCondition, so ExecuteAsync returns a failed StatusResult instead of throwing.
 */
using BBS.BAXI;
using TORMEVEL.Integrations.Nets.Protocols.Baxi.Requests;
using TORMEVEL.Integrations.Nets.Protocols.Results;
using log4net;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace TORMEVEL.Integrations.Nets.Protocols.Baxi.Commands
{
    public class StatusUpdateCommand : Command
    {
        private readonly NetsTerminalClient _baxiClient;
        private readonly ILog _log = LogManager.GetLogger(typeof(StatusUpdateCommand));

        private readonly AdminRequest _request;

        public StatusUpdateCommand(NetsTerminalClient baxiClient, TimeSpan timeout) : base(timeout)
        {
            _baxiClient = baxiClient;
            // Built once here, so every ExecuteAsync call resends this same request.
            _request = new AdminRequest(AdminRequestCode.ClearPrintBuffer);
        }

        public async override Task<ICommandResult> ExecuteAsync()
        {
            StatusResult result;

            try
            {
                // Request
                BaxiErrorEventArgs errorEvent = null;

                // The code is logged in hex, the same notation AdminRequestCode uses for its
                // values.
                _log.Debug($"Sending admin request {(int)_request.RequestCode:X} (Clear print buffer)");
                var observable = await _baxiClient.SendAsync(_request.Arguments).ConfigureAwait(false);

                // Response
                _log.Debug($"Admin request was sent, awaiting response (timeout {Timeout})");
                var error = observable.OfType<BaxiErrorEventArgs>();
                // The local-mode stream ends early when an error event arrives. Timeout raises
                // TimeoutException if no element comes within DueTime.
                var localMode = observable.OfType<LocalModeEventArgs>().TakeUntil(error).Timeout(DueTime);
                
                // Captures the error event so it can be reported after the await; the subscription
                // is disposed when the block exits.
                using (error.Subscribe(e => errorEvent = e))
                {
                    var admin = await localMode.FirstOrDefaultAsync();

                    // Checked before admin is read, because a stream ended by an error yields no
                    // local-mode event.
                    if (errorEvent != null)
                    {
                        throw new BaxiCommandException(errorEvent.ErrorCode, errorEvent.ErrorString);
                    }

                    // Unknown (99) is reported as lost communication. Any other value except
                    // AdminSuccess, such as Rejected or FinancialSuccess, falls through to the
                    // next check and is treated as a rejection.
                    if (admin.Result == (int)LocalModeResult.Unknown)
                    {
                        throw new BaxiCommandException(admin.Result, $"Lost communication with terminal");
                    }

                    if (admin.Result != (int)LocalModeResult.AdminSuccess)
                    {
                        throw new BaxiCommandException(admin.Result, $"Request rejected? Admin result: {admin.Result} - {admin.RejectionReason}");
                    }

                    result = new StatusResult
                    {
                        Success = true,
                        Error = ErrorCondition.None
                    };
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Admin request failed due to {ex.Message}", ex);

                ErrorCondition condition = ErrorCondition.Undefined;
                // TimeoutException from the Timeout operator becomes Timeout, and any exception
                // type not listed here becomes Undefined.
                if (ex is InvalidOperationException) condition = ErrorCondition.DeviceOut;
                else if (ex is BaxiCommandException) condition = ((BaxiCommandException)ex).AsErrorCondition();
                else if (ex is TimeoutException) condition = ErrorCondition.Timeout;

                _log.Debug($"Converted {ex.GetType()} :: {(ex is BaxiCommandException ? $"[{((BaxiCommandException)ex).ErrorCode}] - " : "")} \"{ex.Message}\" to error condition {condition}");

                result = CommandResult<StatusResult>.Failure(condition);
            }

            _log.Debug(result);
            return result;
        }
    }
}

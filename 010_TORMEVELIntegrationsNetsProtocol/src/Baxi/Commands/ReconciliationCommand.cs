/*
 * Sends a reconciliation admin request to the terminal and waits for the first local-mode event
 * before an absolute deadline derived from the constructor's timeout. Error events, an Unknown
 * result and any result other than AdminSuccess are all thrown as BaxiCommandException. They are
 * then mapped to an ErrorCondition in a failed CommandResult. Success returns a
 * ReconciliationResult that carries no terminal data.
 */
using TORMEVEL.Integrations.Nets.Protocols.Baxi.Requests;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TORMEVEL.Integrations.Nets.Protocols.Baxi.Extensions;
using TORMEVEL.Integrations.Nets.Protocols.Results;
using log4net;
using ErrorCondition = TORMEVEL.Integrations.Nets.Protocols.Results.ErrorCondition;

namespace TORMEVEL.Integrations.Nets.Protocols.Baxi.Commands
{
    using BBS.BAXI;
    /// <summary>
    /// Implements ICommand directly and keeps its own timeout instead of deriving from Command.
    /// </summary>
    class ReconciliationCommand : ICommand
    {
        readonly NetsTerminalClient _baxiClient;
        readonly AdminRequest _request;
        readonly ILog _log = LogManager.GetLogger(typeof(ReconciliationCommand));
        readonly TimeSpan _timeout;

        public ReconciliationCommand(NetsTerminalClient baxiClient, TimeSpan timeout)
        {
            _baxiClient = baxiClient;
            _timeout = timeout;
            // The request is built once, so each ExecuteAsync call resends the same admin code.
            _request = new AdminRequest(AdminRequestCode.PerformReconciliation);
        }

        public async Task<ICommandResult> ExecuteAsync()
        {
            ICommandResult result = null;

            try
            {
                BaxiErrorEventArgs errorEvent = null;

                // The request code is logged in hexadecimal.
                _log.Debug($"Sending admin request {(int)_request.RequestCode:X} (Reconciliation)");
                var events = (await _baxiClient.SendAsync(_request.Arguments).ConfigureAwait(false));
                var baxiErrors = events.OfType<BaxiErrorEventArgs>();
                // Local-mode events stop at the first error event.
                var baxiEvents = events.OfType<LocalModeEventArgs>().TakeUntil(baxiErrors);

                // The error subscription exists before the wait, so errorEvent is set once an
                // error ends the local-mode stream.
                using (baxiErrors.Subscribe(e => errorEvent = e))
                {
                    // The deadline is fixed when this line runs, after SendAsync returns, so time
                    // spent sending does not count against _timeout.
                    var paymentInfo = await baxiEvents.Timeout(DateTimeOffset.Now.Add(_timeout)).FirstOrDefaultAsync();

                    if (errorEvent != null)
                    {
                        throw new BaxiCommandException(errorEvent.ErrorCode, errorEvent.ErrorString);
                    }

                    if (paymentInfo.Result == (int)LocalModeResult.Unknown)
                    {
                        throw new BaxiCommandException(paymentInfo.Result, "Lost communication with terminal");
                    }

                    // Only AdminSuccess counts as success. Any other code is rethrown with the
                    // terminal's rejection reason and mapped through AsErrorCondition.
                    if (paymentInfo.Result != (int)LocalModeResult.AdminSuccess)
                    {
                        throw new BaxiCommandException(paymentInfo.Result, $"Request rejected? Admin result: {paymentInfo.Result} - {paymentInfo.RejectionReason}");
                    }

                    result = new ReconciliationResult
                    {
                        Success = true,
                        Error = ErrorCondition.None,
                    };

                }
            }
            catch (Exception ex)
            {
                _log.Warn("Admin request failed due to " + ex.Message, ex);
                var condition = ErrorCondition.Undefined;

                // The first match wins, and unmatched exceptions stay Undefined. No finally block
                // logs the result here.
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

                _log.Debug($"Converted {ex.GetType()} :: {(ex is BaxiCommandException ? "[" + ((BaxiCommandException)ex).ErrorCode + "] - " : "")} \"{ex.Message}\" to error condition {condition}");

                result = CommandResult<ReconciliationResult>.Failure(condition);
            }

            return result;
        }
    }
}

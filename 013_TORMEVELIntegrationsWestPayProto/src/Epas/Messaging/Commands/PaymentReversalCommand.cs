/*
 * Sends a payment reversal to the terminal and converts the reply into a PaymentReversalResult.
 * ExecuteAsync waits for a reversal response within the base-class DueTime. On timeout it sends an
 * abort and waits five more seconds, and it maps any exception to an error condition.
 * CreateReversalResult builds the result and falls back to the token's authorised amount when the
 * response omits the reversed amount.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests;
using TORMEVEL.Integrations.WestPay.Protocols.Results;
using log4net;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Commands
{
internal class PaymentReversalCommand : Command, ICommand
{
private readonly ILog _log = LogManager.GetLogger(typeof(PaymentReversalCommand));
private readonly WestTerminalClient _messageClient;
private readonly IEpasMessageFactory _messageFactory;
private readonly PaymentReversalRequest _reversalRequest;

public PaymentReversalCommand(WestTerminalClient messageClient, IEpasMessageFactory messageFactory, PaymentReversalRequest reversalRequest, TimeSpan timeout)
: base(timeout)
{
_messageClient = messageClient;
_messageFactory = messageFactory;
_reversalRequest = reversalRequest;
}

public override async Task<ICommandResult> ExecuteAsync()
{
ReversalResponseType reversalResult = null;
var reversalRequest = _messageFactory.CreateFromRequest(_reversalRequest);

try
{
_log.Debug("Sending payment reversal request");
var observableResponse =
await _messageClient
.SendAsync(reversalRequest)
.ConfigureAwait(false);

_log.Debug($@"Payment reversal request message sent, waiting for response (timeout {Timeout})");
var reversalResponse = observableResponse.WithBodyOfType<ReversalResponseType>();

try
{
// No receipts are gathered here; only the first reversal response within the due time is used.
reversalResult = await reversalResponse.Timeout(DueTime).FirstAsync();
_log.Debug("Received payment reversal response, processing the result");
}
catch (TimeoutException te)
{
_log.Warn("Payment reversal request timed out, attempting to abort request");
// The abort reuses the sent message's ServiceID and the request's category so the terminal can
// match it to the pending reversal.
var abortRequest = new AbortRequest(reversalRequest.MessageHeader.ServiceID, _reversalRequest.Category, te.Message);
_log.Debug("Aborting payment reversal request...");
var abortMessage = _messageFactory.CreateFromRequest(abortRequest);
await _messageClient.SendAsync(abortMessage).ConfigureAwait(false);

reversalResult = await observableResponse.WithBodyOfType<ReversalResponseType>().Timeout(DateTimeOffset.Now.Add(TimeSpan.FromSeconds(5))).FirstAsync();
}
// The token's authorised amount is passed as the figure to report when the terminal states no
// reversed amount.
var result = CreateReversalResult(reversalResult, _reversalRequest.Token.AuthorizedAmount);
return result;
}
catch (Exception ex)
{
_log.Warn($"Payment reversal request failed due to {ex.Message}", ex);
var error = ErrorCondition.Undefined;
// Later checks override earlier ones; a timeout from the five-second wait after the abort also
// ends here as ErrorCondition.Timeout.
if (ex is InvalidOperationException) error = ErrorCondition.DeviceOut;
if (ex is System.IO.IOException) error = ErrorCondition.DeviceOut;
if (ex is TimeoutException) error = ErrorCondition.Timeout;
_log.Debug($"Converted {ex.GetType()} to payment reversal result with error condition {error}", ex);
return CommandResult<PaymentReversalResult>.Failure(error);
}
}

private static PaymentReversalResult CreateReversalResult(ReversalResponseType reversalResponse, decimal authorizedAmount)
{
Enum.TryParse(reversalResponse?.Response?.ErrorCondition, out EpasErrorCondition condition);

// Example: with ReversedAmountSpecified false and a token amount of 100.00, ReversedAmount is
// 100.00. Success requires Result to equal "Success" exactly.
var result =
new PaymentReversalResult
{
Success = reversalResponse?.Response?.Result == "Success",
ReversedAmount = reversalResponse.ReversedAmountSpecified ? reversalResponse.ReversedAmount : authorizedAmount,
Error = condition.AsErrorCondition(),
TransactionId = reversalResponse?.POIData?.POITransactionID.TransactionID,
UtcTimestamp = reversalResponse?.POIData?.POITransactionID?.TimeStamp.ToUniversalTime() ?? DateTime.UtcNow
};
return result;
}
}
}

/*
 * Sends a payment reservation to the terminal and turns its replies into a
 * PaymentReservationResult. ExecuteAsync sends the request and gathers print-request receipts
 * while it waits for the payment response. On timeout it sends an abort and waits briefly for a
 * final answer. CreateReservationResult then merges the response and the last accepted receipt,
 * and adds a JSON transaction token when the reservation succeeded.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Requests;
using TORMEVEL.Integrations.WestPay.Protocols.Results;
using log4net;
using Newtonsoft.Json;
using CardEntryMode = TORMEVEL.Integrations.WestPay.Protocols.Results.CardEntryMode;
using CVM = TORMEVEL.Integrations.WestPay.Protocols.Results.CardholderVerificationMethod;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Commands
{
internal class PaymentReservationCommand : Command, ICommand
{
private readonly ILog _log = LogManager.GetLogger(typeof(PaymentReservationCommand));
private readonly WestTerminalClient _messageClient;
private readonly IEpasMessageFactory _messageFactory;
private readonly PaymentReservationRequest _reservationRequest;

public PaymentReservationCommand(WestTerminalClient messageClient, IEpasMessageFactory messageFactory, PaymentReservationRequest reservationRequest, TimeSpan timeout)
: base(timeout)
{
_messageClient = messageClient;
_messageFactory = messageFactory;
_reservationRequest = reservationRequest;
}

public override async Task<ICommandResult> ExecuteAsync()
{
PrintRequestType receipt = null;
PaymentResponseType paymentResult = null;
// Declared outside the try so the finally block can dispose the receipt subscription on every exit
// path; it stays null if sending fails first.
IDisposable subscription = null;
var reservationRequest = _messageFactory.CreateFromRequest(_reservationRequest);

try
{
_log.Debug("Sending payment reservation request");
var observableResponse =
await _messageClient
.SendAsync(reservationRequest)
.ConfigureAwait(false);

_log.Debug($@"Payment reservation request message sent, waiting for response (timeout {Timeout})");
var receiptResponse = observableResponse.WithBodyOfType<PrintRequestType>();
var paymentResponse = observableResponse.WithBodyOfType<PaymentResponseType>();
// A receipt counts only when its masked PAN starts with a digit; receipts without card data fall
// back to an empty string and never match.
var regex = new Regex(@"^\d", RegexOptions.IgnoreCase);

try
{
// Subscribed before awaiting the payment response so receipts sent ahead of it are caught.
// TakeUntil stops collecting once the payment response arrives, and each match overwrites the
// last, so the latest receipt wins.
subscription =
receiptResponse
.TakeUntil(paymentResponse)
.Where(m => regex.IsMatch(m?.ReceiptData?.CardData?.MaskedPan ?? string.Empty))
.Subscribe(m => receipt = m);

paymentResult = await paymentResponse.Timeout(DueTime).FirstAsync();
_log.Debug("Received payment reservation response, processing the result");
}
catch (TimeoutException te)
{
_log.Warn("Payment reservation request timed out, attempting to abort payment");
// The abort carries the original message's ServiceID and the request's category so the terminal
// can tie it to the pending payment.
var abortRequest = new AbortRequest(reservationRequest.MessageHeader.ServiceID, _reservationRequest.Category, te.Message);
_log.Debug("Aborting payment reservation request...");
var abortMessage = _messageFactory.CreateFromRequest(abortRequest);
await _messageClient.SendAsync(abortMessage).ConfigureAwait(false);

// After the abort the terminal gets five more seconds to report the outcome; if none arrives, that
// TimeoutException reaches the outer catch and becomes ErrorCondition.Timeout.
paymentResult = await observableResponse.WithBodyOfType<PaymentResponseType>().Timeout(DateTimeOffset.Now.Add(TimeSpan.FromSeconds(5))).FirstAsync();
}
var result = CreateReservationResult(paymentResult, receipt);
return result;
}
catch (Exception ex)
{
_log.Warn($"Payment request failed due to {ex.Message}", ex);
var error = ErrorCondition.Undefined;
// Later checks override earlier ones. FirstAsync also throws InvalidOperationException if the
// response stream ends with no payment response, which maps to DeviceOut.
if (ex is InvalidOperationException) error = ErrorCondition.DeviceOut;
if (ex is System.IO.IOException) error = ErrorCondition.DeviceOut;
if (ex is TimeoutException) error = ErrorCondition.Timeout;
_log.Debug($"Converted {ex.GetType()} to payment result with error condition {error}", ex);
return CommandResult<PaymentReservationResult>.Failure(error);
}
finally
{
subscription?.Dispose();
}
}

private static PaymentReservationResult CreateReservationResult(PaymentResponseType paymentResponse, PrintRequestType receipt)
{
// A missing or unknown code leaves condition at the enum's zero value.
Enum.TryParse(paymentResponse?.Response?.ErrorCondition, out EpasErrorCondition condition);

// AuthorizedAmount is -1 when absent, and UtcTimestamp falls back to now. A null receipt gives
// zero-valued Cvm and CardEntryMode, while a receipt with unlisted codes gives Failed and Unknown.
var result =
new PaymentReservationResult
{
Success = paymentResponse?.Response?.Result == "Success",
AuthorizedAmount = paymentResponse?.PaymentResult?.AmountsResp?.AuthorizedAmount ?? -1,
Error = condition.AsErrorCondition(),
BankAgent = receipt?.ReceiptData?.BankAgentName,
TerminalId = receipt?.ReceiptData?.TerminalId,
TransactionId = paymentResponse?.POIData?.POITransactionID.TransactionID,
StoreNumber = receipt?.ReceiptData?.AcquirerReference,
Cvm = receipt?.GetCvm() ?? (CVM)0,
CardInfo = new CardData
{
Issuer = receipt?.ReceiptData?.CardData?.Name,
MaskedPan = receipt?.ReceiptData?.CardData?.MaskedPan,
CardEntryMode = receipt?.GetCardEntryMode() ?? (CardEntryMode)0
},
EmvInfo = new EmvData
{
Aid = receipt?.ReceiptData?.EmvData?.ApplicationId,
Tvr = receipt?.ReceiptData?.EmvData?.Tvr,
Tsi = receipt?.ReceiptData?.EmvData?.Tsi,
ResponseCode = receipt?.ReceiptData?.EmvData?.ResponseCode,
},
UtcTimestamp = paymentResponse?.POIData?.POITransactionID?.TimeStamp.ToUniversalTime() ?? DateTime.UtcNow
};

if (result.Success)
{
// Here a missing amount becomes 0, not the -1 used in the result.
var token = new WestTransactionToken
{
AuthorizedAmount = paymentResponse?.PaymentResult?.AmountsResp?.AuthorizedAmount ?? 0,
OriginalTransactionId = paymentResponse?.POIData?.POITransactionID?.TransactionID,
ValidityDate = paymentResponse?.PaymentResult?.AllowedReservationTimePeriod,
Timestamp = paymentResponse.POIData.POITransactionID.TimeStamp
};
result.TransactionToken = JsonConvert.SerializeObject(token);
}
return result;
}
}
}

/*
 * Runs one card payment through a Planet terminal for one order, sending settlement requests with
 * a shared terminal HTTP client and reporting progress as events on the transaction socket.
 * ReservePayment must come first and may run only once per handler; ConfirmPayment and VoidPayment
 * are allowed only after a reservation has succeeded. The two flags enforce this order: one is set
 * when reservation starts, and the other only when it is approved. Confirmation sends no terminal
 * request and only emits a completion event. VoidPayment sends a reversal that references the
 * token returned by the reservation.
 */
using TORMEVEL.Contracts;
using TORMEVEL.Integrations.Planet.ThreeCXml.Messages;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.TransactionConnector;
using log4net;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Converters;
using TORMEVEL.Integrations.Planet.ThreeCXml;
using TORMEVEL.Integrations.Planet;

namespace TORMEVEL.Integrations.Planet
{
    public class PlanetPaymentHandler : IPaymentHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PlanetPaymentHandler));
        private readonly DesiredKioskSettings _desiredKioskSettings;
        private readonly string _orderReference;
        private readonly DesiredPlanetSettings _planetSettings;
        private TransactionSocketConnector _transactionSocketConnector;
        /// <summary>
        /// Set only after an approved reservation, so confirm and void are refused after a failed
        /// or rejected one.
        /// </summary>
        private bool _hasReservedPayment;
        /// <summary>
        /// Set before any work in ReservePayment, so a second call is refused even if the first one
        /// threw.
        /// </summary>
        private bool _hasStartedReservePayment;
        private TransactionCancellationToken _transactionCancellationToken;
        private readonly ThreeCXmlHttpClient _client;
        private CardIssuerMapper _cardIssuerMapper;

        public PlanetPaymentHandler(string orderReference, TransactionSocketConnector transactionSocketConnector
            , TransactionCancellationToken transactionCancellationToken, string eventContract
            , DesiredKioskSettings desiredKioskSettings, DesiredPlanetSettings planetSettings)
        {
            _transactionSocketConnector = transactionSocketConnector;
            _transactionCancellationToken = transactionCancellationToken;
            _orderReference = orderReference;
            _desiredKioskSettings = desiredKioskSettings;
            _planetSettings = planetSettings;
            // The client comes from GetInstance keyed on endpoint and timeout, and
            // PlanetTerminalMonitor gets its client the same way.
            _client = ThreeCXmlHttpClient.GetInstance(_planetSettings.TerminalLocalEndpoint, _planetSettings.TerminalTimeoutInterval);
            // A missing mapping list passes null to the mapper; each entry becomes a regex rule
            // used to rewrite the card scheme name.
            _cardIssuerMapper = new CardIssuerMapper(planetSettings.CardIssuerMapping?.Select(a => new RegexMapping(a.From, a.To)).ToList());
        }

        /// <summary>
        /// Throws TransactionNotApprovedException when the response is missing, is an error message
        /// or has any result other than A. Every failure is logged and rethrown unchanged to the
        /// caller.
        /// </summary>
        public async Task<PaymentReservationResult> ReservePayment(PaymentRequestData paymentRequestData)
        {
            ThrowExceptionIfPaymentReservationHasAlreadyStarted();
            // The flag is raised before the cancellation check, so a reservation cancelled here
            // still blocks any retry on this handler.
            _hasStartedReservePayment = true;

            Log.Info(
                $"Planet reserving payment of order '{paymentRequestData}' - Amount: {paymentRequestData.Amount}");
            _transactionCancellationToken.Token.ThrowIfCancellationRequested();
            try
            {
                // The order reference must hold at least 20 characters, or Substring throws. For a
                // 24-character reference, this takes characters 4 to 23, and the terminal request
                // id below takes characters 14 to 23.
                string requestedRefstring = this._orderReference.Substring(this._orderReference.Length - 20, 20);
                EftSettlementEmvRequest emvRequest = new EftSettlementEmvRequest(this._orderReference.Substring(this._orderReference.Length - 10, 10),
                    _planetSettings.RequesterLocationId, null, requestedRefstring)
                {
                    Currency = _desiredKioskSettings.Currency,
                    Amount = paymentRequestData.Amount,
                    EftSettlementType = EftSettlementTypeEnum.SaleTerminal,
                    EmvScenarioId = EmvScenarioIdEnum.DT,
                    EmvTerminalId = _planetSettings.TerminalId,
                    TimeStamp = DateTime.Now
                };
                // The amount is sent as given, and the same figure is copied into TotalAmount
                // rather than read back from the terminal.
                EftSettlementEmvResponse response = await _client.Send<EftSettlementEmvResponse>(emvRequest);

                if (response == null)
                {
                    Log.Warn("EftSettlementEmvResponse is null");
                    throw new TransactionNotApprovedException("EftSettlementEmvResponse is null", "");
                }

                // The result is built before the error checks so that a rejection exception can
                // still carry the card and receipt details. TimeStamp.Value throws if the response
                // has no timestamp.
                PaymentReservationResult res = new PaymentReservationResult()
                {
                    TerminalId = _planetSettings.TerminalId,
                    SiteId = null, //No such value in Planet response!
                    CardIssuer = response.CardSchemeName,
                    CardEntryMode = null,
                    ExpiryDate = response.CardExpiryDate,
                    MaskedCardNumber = response.CardNumber,
                    PaymentAuthDateTime = response.TimeStamp.Value.ToString("yyyyMMddHHmmss"),
                    TotalAmount = paymentRequestData.Amount,
                    TransactionReference = response.TransRefNum,
                    Aid = response.EmvApplicationId,
                    Tvr = response.EmvTerminalVerifResult,
                    Tsi = response.EmvTransactionStatusInformation,
                    ResponseCode = response.Result.ToString(),
                    TransactionToken = response.RequesterTransRefNum, //Note: RequesterTransRefNum is used as TransactionToken
                    TransactionReceipt = getTransactionReceipt(response)
                };

                // Mapping happens after construction, so the exception thrown below for a rejected
                // payment already carries the mapped issuer.
                res.CardIssuer = _cardIssuerMapper.Transform(res.CardIssuer);

                // An error message is checked before the result code, so its exception carries
                // ResultReason even when Result holds some other value.
                if (response.MainTypeAsString == "Error") // CommandError
                {
                    Log.Warn("Planet EftSettlementEmvResponse has Error, Message: " + response.Message);
                    throw new TransactionNotApprovedException(response.ResultReason, "", res);
                }
                else if (!response.Result.Equals(ResultEnum.A)) //Failed
                {
                    Log.Error("Planet EftSettlementEmvRequest failed! Cause: " + response.ResultReason + " ");
                    throw new TransactionNotApprovedException(response.ResultReason, "", res);
                }

                Log.Info(
                   "Planet EftSettlementEmvRequest success. TransactionReference: " + response.TransRefNum);

                // The event is sent before the flag is set; if sending throws, the payment stays
                // unreserved and the exception is rethrown.
                SendEvent(TransactionEventFactory.CreatePaymentReservationCompletedEvent());
                _hasReservedPayment = true;

                return res;
            }
            catch (Exception err)
            {
                Log.Error("Planet RequestPayment() failed ", err);
                throw;
            }
        }

        /// <summary>
        /// Prefers PrintData1 and falls back to PrintData2; returns null when both are null or
        /// empty.
        /// </summary>
        private string getTransactionReceipt(EftSettlementEmvResponse response)
        {
            string txReceipt = null;
            if (!string.IsNullOrEmpty(response.PrintData1))
            {
                txReceipt = response.PrintData1;
            }
            else if (!string.IsNullOrEmpty(response.PrintData2))
            {
                txReceipt = response.PrintData2;
            }

            return txReceipt;
        }

        public async Task ConfirmPayment()
        {
            ThrowExceptionIfPaymentHasNotBeenReserved("confirm");
            Log.Info("Planet paymenthandler confirming payment of order '" + _orderReference + "'");

            SendEvent(TransactionEventFactory.CreatePaymentConfirmationCompletedEvent());
        }

        /// <summary>
        /// The amount defaults to 0 when the caller omits it. A failed send is only logged and then
        /// reported as a null response. A result of A or W returns normally, while R or E throws a
        /// plain Exception.
        /// </summary>
        public async Task VoidPayment(string transactionToken, string paymentAuthDateTime, decimal amount = 0)
        {
            ThrowExceptionIfPaymentHasNotBeenReserved("void");
            Log.Info(
                $"Planet refund/cancel payment of transactionToken: '{transactionToken}', paymentAuthDateTime: '{paymentAuthDateTime}', amount: '{amount}'");

            // The id again comes from the last 10 characters of the order reference. The reversal
            // is tied to the original sale through transactionToken, which is placed where the
            // reservation put its 20-character reference.
            EftSettlementEmvRequest emvRequest = new EftSettlementEmvRequest(this._orderReference.Substring(this._orderReference.Length - 10, 10),
                _planetSettings.RequesterLocationId, null, transactionToken)
            {
                EftSettlementType = EftSettlementTypeEnum.SaleReversal,
                EmvScenarioId = EmvScenarioIdEnum.DT,
                EmvTerminalId = _planetSettings.TerminalId,
                TimeStamp = DateTime.Now,
                Amount = amount
            };

            EftSettlementEmvResponse response = null;
            try
            {
                response = await _client.Send<EftSettlementEmvResponse>(emvRequest);
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            // This covers both a send that threw above and a send that returned nothing.
            if (response == null) { throw new PlanetPaymentHandlerException("EftSettlementEmvResponse is null"); }

            var jsonResponse = JsonConvert.SerializeObject(response);
            Log.Info("Planet EftSettlementEmvResponse: " + jsonResponse);

            if (response.Result == ResultEnum.A)
            {
                Log.Info("Planet refund/cancel payment of transactionToken '" + transactionToken + "' was successful.");
            }
            else if (response.Result == ResultEnum.W)
            {
                Log.Warn("Planet refund/cancel payment of transactionToken '" + transactionToken + "' has a warning.");
            }
            else if (response.Result == ResultEnum.R)
            {
                Log.Error("Planet refund/cancel payment of transactionToken '" + transactionToken + "' was rejected!.");
                throw new Exception("Planet refund/cancel payment of transactionToken '" + transactionToken + "' was rejected!.");
            }
            else if (response.Result == ResultEnum.E)
            {
                Log.Error("Planet refund/cancel payment of transactionToken '" + transactionToken + "' has error!.");
                throw new Exception("Planet refund/cancel payment of transactionToken '" + transactionToken + "' has error!.");
            }
        }
        private void SendEvent(object eventData)
        {
            Log.Info("Planet payment event :" + JsonConvert.SerializeObject(eventData, Formatting.Indented));
            // Without a connector, the event is only logged.
            _transactionSocketConnector?.Send(eventData);
        }

        private void ThrowExceptionIfPaymentReservationHasAlreadyStarted()
        {
            if (_hasStartedReservePayment)
            {
                throw new InvalidOperationException(
                    "Cannot reserve payment using the same PaymentHandler object more than once");
            }
        }

        private void ThrowExceptionIfPaymentHasNotBeenReserved(string actionName)
        {
            if (!_hasReservedPayment)
            {
                throw new InvalidOperationException(
                    $"Cannot {actionName} transaction when the payment has not yet been reserved");
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Also thrown by PlanetTerminalMonitor when a status response is missing.
    /// </summary>
    public class PlanetPaymentHandlerException : Exception
    {
        public PlanetPaymentHandlerException(string message) : base(message)
        {
        }
    }


}

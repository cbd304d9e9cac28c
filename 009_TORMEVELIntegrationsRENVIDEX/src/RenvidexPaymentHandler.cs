/*
 * Runs one card payment for a single order against a kiosk's payment web service and reports
 * progress over a transaction socket. The constructor opens a payment client and an admin client
 * up front. ReservePayment may be called once, and ConfirmPayment and VoidPayment are accepted
 * only after that reservation succeeded. Confirmation only sends an event, voiding calls a
 * reversal with retries, and PerformReconciliation goes through the admin client. Dispose closes
 * both clients.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.Integrations.RENVIDEX.wsAdminWeb;
using TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb;
using TORMEVEL.TransactionConnector;
using log4net;
using Newtonsoft.Json;
using WsPayment = TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb;
using WsAdmin = TORMEVEL.Integrations.RENVIDEX.wsAdminWeb;
using System.ServiceModel;
using PaymentReservationResult = TORMEVEL.PaymentHandlers.PaymentReservationResult;
using ErrorCondition = TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.ErrorCondition;

namespace TORMEVEL.Integrations.RENVIDEX
{
    public class RenvidexPaymentHandler : IPaymentHandler, IDisposable, IReconcilable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RenvidexPaymentHandler));

        private string _orderReference;
        private TransactionSocketConnector _transactionSocketConnector;
        /// <summary>
        /// Applied when the configured timeout is zero: two minutes and ten seconds.
        /// </summary>
        private TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);
        /// <summary>
        /// Set as soon as ReservePayment is entered, even if the call later fails, so a handler
        /// serves at most one reservation.
        /// </summary>
        private bool _hasStartedReservePayment;
        /// <summary>
        /// Set only after a successful reservation; guards ConfirmPayment and VoidPayment.
        /// </summary>
        private bool _hasReservedPayment;
        private TransactionCancellationToken _transactionCancellationToken;

        private KioskPaymentWsClient _wsClient;
        private WsAdmin.KioskAdminWsClient _wsAdminClient;

        public RenvidexPaymentHandler(string orderReference, RenvidexWSClientConfiguration clientConfiguration,
                                 TransactionSocketConnector transactionSocketConnector,
                                 TransactionCancellationToken transactionCancellationToken)
        {
            _orderReference = orderReference;
            _transactionSocketConnector = transactionSocketConnector;
            _transactionCancellationToken = transactionCancellationToken;
            
            // Any failure opening either client is logged with the address and port and rethrown,
            // so no handler exists without both clients.
            try
            {
                _wsClient =  CreateKioskPaymentWsClient(clientConfiguration.ServerAddress, clientConfiguration.ServerPort, clientConfiguration.Timeout);
                _wsAdminClient = CreateKioskAdminWsClient(clientConfiguration.ServerAddress, clientConfiguration.ServerPort, clientConfiguration.Timeout);
                Log.Info("RENVIDEX Connected to WS at: " + _wsClient.Endpoint.Address.ToString());
            }

            catch (Exception e)
            {
                Log.Error($"RENVIDEX Failed to create WS client for {clientConfiguration.ServerAddress}:{clientConfiguration.ServerPort}", e);
                throw;
            }
        }
        
        public static RenvidexPaymentHandler Create(string orderReference, RenvidexWSClientConfiguration clientConfiguration,
                                               TransactionSocketConnector transactionSocketConnector,
                                               TransactionCancellationToken transactionCancellationToken)
        {
            // Checked before the constructor opens any connection; whitespace-only references are
            // rejected as well.
            if (string.IsNullOrWhiteSpace(orderReference))
                throw new ArgumentException("Order reference must be provided", nameof(orderReference));

            return new RenvidexPaymentHandler(orderReference, clientConfiguration, transactionSocketConnector, transactionCancellationToken);
        }

        private void SendEvent(object eventData)
        {
            Log.Info("RENVIDEX payment event :" + JsonConvert.SerializeObject(eventData, Formatting.Indented));
            // Without a connector the event is only logged.
            _transactionSocketConnector?.Send(eventData);
        }

        public async Task ConfirmPayment()
        {
            // In this async method the guard's exception is carried by the returned task rather
            // than thrown to the caller directly.
            ThrowExceptionIfPaymentHasNotBeenReserved("confirm");
            Log.Info($"RENVIDEX Confirming payment of order '{_orderReference}'");
            // No service call is made; confirmation only reports completion over the socket.
            SendEvent(TransactionEventFactory.CreatePaymentConfirmationCompletedEvent());
        }

        public async Task<PaymentReservationResult> ReservePayment(PaymentRequestData paymentRequest)
        {
            ThrowExceptionIfPaymentReservationHasAlreadyStarted();
            // Marked before the cancellation check and the service call, so a cancelled or failed
            // attempt still blocks a second reservation on this handler.
            _hasStartedReservePayment = true;

            Log.Info($"RENVIDEX reserving payment of order '{_orderReference}' - Amount: {paymentRequest.Amount}");

            // Cancellation is checked once here; the token is not passed to the service call.
            _transactionCancellationToken.Token.ThrowIfCancellationRequested();

            try
            {
                PaymentResult paymentResults = await _wsClient.RequestPaymentAsync(paymentRequest.Amount).ConfigureAwait(false);

                // Built before the success check so the failure exceptions can carry whatever the
                // terminal returned. TotalAmount is the requested amount, ExpiryDate is never
                // filled, and the auth time uses yyyyMMddHHmmss, so a time of 14:05:09 ends in
                // 140509.
                PaymentReservationResult paymentReservationResult = new PaymentReservationResult
                {
                    TerminalId = paymentResults?.TerminalId,
                    SiteId = paymentResults?.StoreNumber,
                    CardIssuer = paymentResults?.CardInfo?.Issuer,
                    CardEntryMode = paymentResults?.CardInfo?.CardEntryMode.ToString(),
                    ExpiryDate = null,
                    MaskedCardNumber = paymentResults?.CardInfo?.MaskedPan,
                    VerificationMethod = paymentResults?.Cvm.ToString(),
                    PaymentAuthDateTime = paymentResults?.Timestamp?.ToString("yyyyMMddHHmmss"),
                    TotalAmount = paymentRequest.Amount,
                    TransactionReference = paymentResults?.ReferenceNumber,
                    Aid = paymentResults?.EmvInfo?.Aid,
                    Tvr = paymentResults?.EmvInfo?.Tvr,
                    Tsi = paymentResults?.EmvInfo?.Tsi,
                    ResponseCode = paymentResults?.EmvInfo?.ResponseCode,
                    TransactionToken = paymentResults?.TransactionToken,
                    TransactionReceipt = paymentResults?.TransactionReceipt
                };

                if (!paymentResults.Success)
                {
                    Log.Error($"RENVIDEX RequestPayment failed! Cause: {paymentResults.Error} ");
                    // A cancel error maps to TransactionCanceledException; every other error maps
                    // to TransactionNotApprovedException.
                    if(paymentResults.Error.Equals(ErrorCondition.Cancel))
                        throw new TransactionCanceledException(paymentResults?.Success.ToString(), paymentResults?.Error.ToString(), paymentReservationResult);
                    else
                        throw new TransactionNotApprovedException(paymentResults?.Success.ToString(), paymentResults?.Error.ToString(), paymentReservationResult);
                }

                Log.Info("RENVIDEX RequestPayment success. TransactionToken: " + paymentResults.TransactionToken);

                SendEvent(TransactionEventFactory.CreatePaymentReservationCompletedEvent());
                // Set only after the completion event is sent; if sending throws, the payment
                // stays unreserved for this handler.
                _hasReservedPayment = true;

                return paymentReservationResult;

            }
            catch (Exception e)
            {
                // Every failure, including the two exceptions above, is logged again and rethrown
                // unchanged.
                Log.Error("RENVIDEX RequestPayment() failed ", e);
                throw;
            }
        }

        public async Task VoidPayment(string transactionToken, string paymentAuthDateTime = null, decimal amount = 0)
        {
            // Voiding requires a successful reservation on this same handler.
            ThrowExceptionIfPaymentHasNotBeenReserved("void");

            Log.Info($"RENVIDEX voiding payment of order '{_orderReference}'");
            // At most three reversal calls, with no pause between them: after failures on attempts
            // 1, 2 and 3 the counter reaches 4, the loop ends and the exception below is thrown.
            int retries = 3;
            int attempt = 1;

            try
            {
                WsPayment.PaymentReversalResult paymentReversalResults;
                do
                {
                    Log.Debug($"Calling RENVIDEX RequestPaymentReversal() (Attempt {attempt} of {retries})");
                    // A FaultException here leaves the loop at once, with no further attempts.
                    paymentReversalResults = await _wsClient.RequestPaymentReversalAsync(transactionToken);
                    if (paymentReversalResults.Success)
                    {
                        Log.Info("RENVIDEX RequestPaymentReversal success.");
                    }
                    else
                    {
                        Log.Error("RENVIDEX RequestPaymentReversal failed.");
                        attempt++;
                    }
                }
                while (!paymentReversalResults.Success && attempt <= retries);

                if (!paymentReversalResults.Success)
                {
                    Log.Error($"RequestPaymentReversal failed after {retries} attempts.");
                    // This general exception is caught by the handler below, logged once more and
                    // rethrown.
                    throw new Exception($"RequestPaymentReversal failed after {retries} attempts.");
                }
            }
            catch (FaultException e)
            {
                Log.Error("RequestPaymentReversal() faulted on kiosk with message:  " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                Log.Error("Exception caught: " + e);
                throw;
            }
        }

        public bool PerformReconciliation()
        {
            Log.Info("RENVIDEX PerfomReconciliation");

            try
            {
                // A false result is returned, not thrown; only service faults and other exceptions
                // propagate, after logging.
                ReconciliationResult reconciliationResult = _wsAdminClient.PerfomReconciliation();
                if (reconciliationResult.Success)
                {
                    Log.Info("RENVIDEX Reconciliation success.");
                }
                else
                {
                    Log.Error("RENVIDEX Reconciliation failed.");
                }

                return reconciliationResult.Success;
            }
            catch (FaultException e)
            {
                Log.Error("PerfomReconciliation() faulted on kiosk with message:  " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                Log.Error("Exception caught: " + e);
                throw;
            }
        }

        private void ThrowExceptionIfPaymentReservationHasAlreadyStarted()
        {
            if (_hasStartedReservePayment)
                throw new InvalidOperationException("Cannot reserve payment using the same PaymentHandler object more than once");
        }

        private void ThrowExceptionIfPaymentHasNotBeenReserved(string actionName)
        {
            if (!_hasReservedPayment)
                throw new InvalidOperationException($"Cannot {actionName} transaction when the payment has not yet been reserved");
        }

        public void Dispose()
        {
            // Both fields are set whenever an instance exists, since the constructor throws if
            // either client cannot be created.
            _wsClient.CloseOrAbort();
            _wsAdminClient.CloseOrAbort();

        }

        private KioskPaymentWsClient CreateKioskPaymentWsClient(string serverAddress, int serverPort, TimeSpan timeout)
        {
            var binding = new BasicHttpBinding();
            var endpoint = new EndpointAddress(string.Format("http://{0}:{1}/KioskWebService/PaymentWeb/", serverAddress, serverPort));

            KioskPaymentWsClient wsClient = new KioskPaymentWsClient(binding, endpoint);
            // A zero timeout falls back to the default; the value is applied to the channel only
            // after it is opened.
            if (timeout.Equals(new TimeSpan(0, 0, 0)))
            {
                timeout = _defaultTimeout;
            }

            wsClient.Open();
            wsClient.InnerChannel.OperationTimeout = timeout;

            return wsClient;
        }

        private KioskAdminWsClient CreateKioskAdminWsClient(string serverAddress, int serverPort, TimeSpan timeout)
        {
            var binding = new BasicHttpBinding();
            // Same setup as the payment client, pointing at the AdminWeb path on the same host and
            // port.
            var endpoint = new EndpointAddress(string.Format("http://{0}:{1}/KioskWebService/AdminWeb/", serverAddress, serverPort));

            KioskAdminWsClient wsClient = new KioskAdminWsClient(binding, endpoint);
            if (timeout.Equals(new TimeSpan(0, 0, 0)))
            {
                timeout = _defaultTimeout;
            }

            wsClient.Open();
            wsClient.InnerChannel.OperationTimeout = timeout;

            return wsClient;
        }


    }


}

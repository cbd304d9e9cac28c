/*
 * Connects the Nets terminal to the kiosk payment-handler contract for one order. ReservePayment
 * may run only once per handler. It builds the terminal client on first use unless one was passed
 * in, copies the terminal's PaymentResult into a PaymentReservationResult, and on failure throws
 * cancel or not-approved exceptions that carry that result. Only a successful reservation sets the
 * flag that VoidPayment needs, and VoidPayment retries the reversal before it gives up. Successful
 * reservation and confirmation are sent as events through the socket connector when there is one.
 */
using System;
using System.Threading.Tasks;
using TORMEVEL.Contracts;
using TORMEVEL.Integrations.Nets.Protocols;
using TORMEVEL.Integrations.Nets.Protocols.Results;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.TransactionConnector;
using log4net;
using Newtonsoft.Json;
using PaymentReservationResult = TORMEVEL.PaymentHandlers.PaymentReservationResult;

namespace TORMEVEL.Integrations.Nets
{
    public class NetsPaymentHandler : IPaymentHandler, IDisposable
    {
        #region log4net
        private static readonly ILog Log = LogManager.GetLogger(typeof(NetsPaymentHandler));
        #endregion

        #region NetsPaymentHandler

        /// <summary>
        /// Constructor of NetsPaymentHandler with optional terminal object
        /// </summary>
        public NetsPaymentHandler(string orderReference,
            TransactionSocketConnector transactionSocketConnector,
            TransactionCancellationToken transactionCancellationToken,
            string eventContract,
            DesiredKioskSettings desiredKioskSettings,
            DesiredNetsSettings netsSettings,
            NetsPaymentTerminal terminal = null)
        {
            _transactionSocketConnector = transactionSocketConnector;
            _transactionCancellationToken = transactionCancellationToken;
            _orderReference = orderReference;
            _desiredKioskSettings = desiredKioskSettings;
            _netsSettings = netsSettings;
            // Null means the terminal is built on the first reserve or reverse call and then
            // reused by later calls on this handler.
            _terminal= terminal;

            // debug to log
            if (terminal == null)
            {
                Log.Debug("NetsPaymentHandler() initiated without current connection to Nets terminal.");
            }
            else
            {
                Log.Debug("NetsPaymentHandler() initiated with connection to Nets terminal.");
            }
        }

        #endregion   
        #region Fields

        private readonly DesiredKioskSettings _desiredKioskSettings;
        private readonly DesiredNetsSettings _netsSettings;
        /// <summary>
        /// Not readonly because ReserveNetsPayment and ReverseNetsPayment assign it while it is
        /// still null.
        /// </summary>
        private NetsPaymentTerminal _terminal;

        TransactionSocketConnector _transactionSocketConnector;
        TransactionCancellationToken _transactionCancellationToken;

        readonly string _orderReference;
        /// <summary>
        /// Set only after a successful reservation and cleared only by a successful void.
        /// VoidPayment refuses to run while it is false.
        /// </summary>
        bool _hasReservedPayment = false;
        /// <summary>
        /// Once true it is never reset, so a failed or cancelled reservation also stops the handler
        /// from reserving again.
        /// </summary>
        bool _hasStartedReservePayment = false;

        #endregion

        #region IPaymentHandler implementation

        /// <summary>
        /// Reserves payment on Nets for given amount.
        /// </summary>
        public async Task<PaymentReservationResult> ReservePayment(PaymentRequestData paymentRequestData)
        {
            // The check runs before the flag is set, so a second reservation on the same handler
            // is rejected.
            ThrowExceptionIfPaymentReservationHasAlreadyStarted();
            // Set before the cancellation check and before any await, so a cancelled token still
            // marks the handler as started.
            _hasStartedReservePayment = true;
            Log.Info($"Nets reserving payment of order '{paymentRequestData}' - Amount: {paymentRequestData.Amount}");

            // This is outside the try, so a cancellation here throws OperationCanceledException
            // without the error log below.
            _transactionCancellationToken.Token.ThrowIfCancellationRequested();

            try
            {
                var result = await ReserveNetsPayment(paymentRequestData.Amount); 
                // The result is built before the success check so that a failure exception can
                // carry whatever card and EMV data the terminal sent. Fields stay null when
                // CardInfo, EmvInfo or Timestamp is missing. PaymentAuthDateTime is 14 digits,
                // from the year down to the seconds.
                PaymentReservationResult paymentReservationResult = new PaymentReservationResult()
                {
                    CardIssuer = result.CardInfo?.Issuer,
                    CardEntryMode = result.CardInfo?.CardEntryMode.ToString(),
                    ExpiryDate = null, 
                    MaskedCardNumber = result.CardInfo?.MaskedPan,
                    PaymentAuthDateTime = result.Timestamp?.ToString("yyyyMMddHHmmss"),
                    TotalAmount = paymentRequestData.Amount,
                    TransactionReference = result.ReferenceNumber,
                    TerminalId = result.TerminalId,
                    SiteId = result.StoreNumber,
                    Aid = result.EmvInfo?.Aid,
                    Tvr = result.EmvInfo?.Tvr,
                    Tsi = result.EmvInfo?.Tsi,
                    ResponseCode = result.EmvInfo?.ResponseCode,
                    TransactionToken = result.TransactionToken,
                    TransactionReceipt = result.TransactionReceipt
                };
                if (!result.Success)
                {
                    Log.Error($"Nets RequestPayment failed! Cause: {result.Error} ");
                    // Cancel is the only error condition with its own exception type. Busy,
                    // Refusal, InvalidCard and every other condition become
                    // TransactionNotApprovedException, and the first argument is the text "False".
                    if (result.Error == ErrorCondition.Cancel)
                    {
                        throw new TransactionCanceledException(result.Success.ToString(), result.Error.ToString(), paymentReservationResult);
                    }
                
                    throw new TransactionNotApprovedException(result.Success.ToString(), result.Error.ToString(), paymentReservationResult);
                }
            
                Log.Info("Nets RequestPayment success. ReferenceNumber: " + result.ReferenceNumber + ", TransactionToken: " + result.TransactionToken);
                SendEvent(TransactionEventFactory.CreatePaymentReservationCompletedEvent());
            
                // Set last, so if sending the event throws, the reservation is not recorded and
                // VoidPayment will refuse.
                _hasReservedPayment = true;
                return paymentReservationResult;
            }
            catch (Exception e)
            {
                Log.Error("Nets RequestPayment() failed! Message:" + e.Message);
                // Rethrows with the original stack trace. The cancel and not-approved exceptions
                // raised above pass through here and are logged as well.
                throw;
            }
        }

        private async Task<PaymentResult> ReserveNetsPayment(decimal amount)
        {
            if (_terminal == null)
            {
                // The same lazy build is in ReverseNetsPayment. Whichever runs first creates the
                // terminal and the other reuses it.
                var nets = new NetsTerminalClient(new NetsBaxiControllerFactory(), _netsSettings);
                _terminal = new NetsPaymentTerminal(nets);    
            }
            return await _terminal.PaymentAsync(amount);
        }

        /// <summary>
        /// Does not contact the terminal or check the reservation flag. It only logs and sends the
        /// confirmation event, and it finishes synchronously because it awaits nothing.
        /// </summary>
        public async Task ConfirmPayment()
        {
            Log.Info($"Nets Confirming payment of order '{_orderReference}'");

            // Fire and forget
            SendEvent(TransactionEventFactory.CreatePaymentConfirmationCompletedEvent());
        }

        public async Task VoidPayment(string transactionToken, string paymentAuthDateTime, decimal amount = 0)
        {
            Log.Info($"Nets refund/cancel payment of transactionToken: '{transactionToken}, paymentAuthDateTime: '{paymentAuthDateTime}'");
            // Throws before any terminal call when this handler has no successful reservation.
            ThrowExceptionIfPaymentHasNotBeenReserved("void");
            // Trace: attempt starts at 1 and goes up on each failure. Three failures run attempts
            // 1, 2 and 3 and leave attempt at 4, which ends the loop. The 2-second wait after the
            // third failure still runs before the final exception.
            int retries = 3;
            int attempt = 1;
            
            try
            {
                PaymentReversalResult result;
                do
                {
                    try
                    {
                        result = await ReverseNetsPayment(transactionToken);
                    }
                    catch (Exception e)
                    {
                        // A thrown reversal becomes a failed result, so it uses up an attempt and
                        // is retried instead of escaping.
                        Log.Error("Exception caught: " + e);
                        result = new PaymentReversalResult() { Success = false };
                    }
                    
                    if (result.Success)
                    {
                        Log.Info($"Nets refund/cancel payment of transactionToken '{transactionToken}' was successful.");
                    }
                    else
                    {
                        attempt++;
                        Log.Error($"Nets refund/cancel payment of transactionToken '{transactionToken}' failed!. {(attempt <= retries ? "Retrying after 2 seconds." : "")}");
                        await Task.Delay(TimeSpan.FromSeconds(2));
                    }
                } while (!result.Success && attempt <= retries);
                
                if (!result.Success)
                {
                    Log.Error($"Nets refund/cancel failed after {retries} attempts.");
                    // The outer catch below catches this exception, logs it a second time and
                    // rethrows it.
                    throw new Exception($"Nets refund/cancel failed after {retries} attempts.");
                }
            
                // With the flag cleared, a second void on the same handler throws
                // InvalidOperationException.
                _hasReservedPayment = false;
            }
            catch (Exception e)
            {
                Log.Error("Exception caught: " + e);
                throw;
            }
        }

        private async Task<PaymentReversalResult> ReverseNetsPayment(string transactionToken)
        {
            if (_terminal == null)
            {
                var nets = new NetsTerminalClient(new NetsBaxiControllerFactory(), _netsSettings);
                _terminal = new NetsPaymentTerminal(nets);    
            }
            return await _terminal.ReversePaymentAsync(transactionToken);
        }
        
        #endregion

        #region IDisposable implementation

        public void Dispose()
        {
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// The event is serialised to indented JSON for the log first. With no connector, the event
        /// is only logged.
        /// </summary>
        void SendEvent(object eventData)
        {
            Log.Info("Nets payment event :" + JsonConvert.SerializeObject(eventData, Formatting.Indented));
            _transactionSocketConnector?.Send(eventData);
        }

        void ThrowExceptionIfPaymentReservationHasAlreadyStarted()
        {
            if (_hasStartedReservePayment)
            {
                throw new InvalidOperationException("Cannot reserve payment using the same PaymentHandler object more than once");
            }
        }

        void ThrowExceptionIfPaymentHasNotBeenReserved(string actionName)
        {
            if (!_hasReservedPayment)
            {
                throw new InvalidOperationException($"Cannot {actionName} transaction when the payment has not yet been reserved");
            }
        }

        #endregion
    }
    
    /// <summary>
    /// Exception that carries only a message, which it passes to the base Exception.
    /// </summary>
    public class NetsHandlerException : Exception
    {
        public NetsHandlerException(string message) : base(message)
        {
        }
    }


}

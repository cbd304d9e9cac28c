/*
 * Reserves and annuls card payments on a West Pay terminal for one order and reports progress
 * events over a transaction socket. The terminal is either passed in or created lazily, with the
 * settings-based configuration, on the first reserve or annul call. ReservePayment may run once
 * per instance, and only its success enables VoidPayment. VoidPayment retries the annulment up to
 * three times. ConfirmPayment only logs and sends an event, without contacting the terminal.
 */
using System;
using System.Threading.Tasks;
using TORMEVEL.Contracts;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging;
using TORMEVEL.Integrations.WestPay.Protocols.Results;
using TORMEVEL.TransactionConnector;
using Newtonsoft.Json;
using log4net;
using TORMEVEL.Integrations.WestPay.Protocols.Epas;
using System.Linq;
using System.Globalization;
using PaymentReservationResult = TORMEVEL.PaymentHandlers.PaymentReservationResult;

// ReSharper disable once CheckNamespace
namespace TORMEVEL.Integrations.WestPay
{
    public class WestPaymentHandler : IPaymentHandler
    {
        private readonly DesiredKioskSettings _desiredKioskSettings;
        private readonly DesiredWestPaySettings _westPaySettings;
        private WestPaymentTerminal _terminal;
        /// <summary>
        /// Used only in ConfirmPayment's log message.
        /// </summary>
        private readonly string _orderReference;

        private static readonly ILog Log = LogManager.GetLogger(typeof(WestPaymentHandler));
        private TransactionSocketConnector _transactionSocketConnector;
        /// <summary>
        /// Set only after a successful reservation and cleared after a successful void.
        /// </summary>
        private bool _hasReservedPayment;
        /// <summary>
        /// Set before the terminal is contacted, so even a failed first reservation blocks a second
        /// one on this instance.
        /// </summary>
        private bool _hasStartedReservePayment;
        private TransactionCancellationToken _transactionCancellationToken;
        private WestPaymentTerminalConfiguration _terminalConfiguration;

        public WestPaymentHandler(
            string orderReference,
            TransactionSocketConnector transactionSocketConnector,
            TransactionCancellationToken transactionCancellationToken,
            string eventContract,
            DesiredKioskSettings desiredKioskSettings,
            DesiredWestPaySettings westPaySettings,
            WestPaymentTerminal terminal = null)
        {
            _transactionSocketConnector = transactionSocketConnector;
            _transactionCancellationToken = transactionCancellationToken;
            _orderReference = orderReference;
            _desiredKioskSettings = desiredKioskSettings;
            _westPaySettings = westPaySettings;
            _terminal = terminal;
            if (terminal == null)
            {
                Log.Debug("WestPaymentHandler() initiated without current connection to WestPay terminal.");
            }
            else
            {
                Log.Debug("WestPaymentHandler() initiated with connection to WestPay terminal.");
            }

            // CultureCode becomes a two-letter language name, for example "sv-SE" gives "sv". An
            // unknown culture name makes the CultureInfo constructor throw here.
            _terminalConfiguration = new WestPaymentTerminalConfiguration()
            {
                TerminalAddress = _westPaySettings.TerminalAddress,
                Currency = _desiredKioskSettings.Currency,
                CultureCode = new CultureInfo(_desiredKioskSettings.CultureCode).TwoLetterISOLanguageName,
                OverrideTransactionTimestamp = _westPaySettings.OverrideTransactionTimestamp,
                Ppl = _westPaySettings.Ppl,
                Spdh = _westPaySettings.Spdh,
                Tid = _westPaySettings.Tid,
                CardIssuerMapper = new CardIssuerMapper(_westPaySettings.CardIssuerMapping?.Select(a => new RegexMapping(a.From, a.To)).ToList())
            };
        }

        public async Task<PaymentReservationResult> ReservePayment(PaymentRequestData paymentRequestData)
        {
            ThrowExceptionIfPaymentReservationHasAlreadyStarted();
            _hasStartedReservePayment = true;
            Log.Info($"WestPay reserving payment of order '{paymentRequestData}' - Amount: {paymentRequestData.Amount}");

            // Cancellation is checked once before the terminal call; the token is not passed to
            // the terminal.
            _transactionCancellationToken.Token.ThrowIfCancellationRequested();

            try
            {
                var response = await ReserveWestPayPayment(paymentRequestData.Amount);

                // The result is built before the success check so that both failure exceptions
                // carry the terminal's data. PaymentAuthDateTime is null if the terminal returned no
                // timestamp.
                var westReservationResult = new PaymentReservationResult()
                {
                    TerminalId = response.TerminalId,
                    SiteId = response.StoreNumber,
                    CardIssuer = response.CardInfo?.Issuer,
                    CardEntryMode = response.CardInfo?.CardEntryMode.ToString(),
                    ExpiryDate = null,
                    MaskedCardNumber = response.CardInfo?.MaskedPan,
                    PaymentAuthDateTime = response.Timestamp?.ToString("yyyyMMddHHmmss"),
                    TotalAmount = paymentRequestData.Amount,
                    TransactionReference = response.ReferenceNumber,
                    Aid = response.EmvInfo?.Aid,
                    Tvr = response.EmvInfo?.Tvr,
                    Tsi = response.EmvInfo?.Tsi,
                    ResponseCode = response.EmvInfo?.ResponseCode,
                    TransactionToken = response.TransactionToken,
                    TransactionReceipt = response.TransactionReceipt,
                };

                // An ErrorCondition.Cancel becomes TransactionCanceledException, and any other
                // failure becomes TransactionNotApprovedException. Both carry the result built
                // above.
                if (!response.Success)
                {
                    Log.Error($"WestPay RequestPayment failed! Cause: {response.Error} ");

                    if (response.Error == ErrorCondition.Cancel)
                    {
                        throw new TransactionCanceledException(response.Success.ToString(), response.Error.ToString(), westReservationResult);
                    }

                    throw new TransactionNotApprovedException(response.Success.ToString(), response.Error.ToString(), westReservationResult);
                }

                Log.Info("WestPay RequestPayment success. ReferenceNumber: " + response.ReferenceNumber + ", TransactionToken: " + response.TransactionToken);
                // The event is sent before the flag is set, so if Send throws, the payment stays
                // unreserved and the exception is logged and rethrown.
                SendEvent(TransactionEventFactory.CreatePaymentReservationCompletedEvent());
                _hasReservedPayment = true;

                return westReservationResult;
            }
            catch (Exception ex)
            {
                // Every exception, including the two thrown above, is logged again and rethrown
                // unchanged.
                Log.Error("WestPay RequestPayment() failed ", ex);
                throw;
            }
        }

        /// <summary>
        /// Creates a terminal on first use if none was passed to the constructor.
        /// </summary>
        private async Task<PaymentResult> ReserveWestPayPayment(decimal amount)
        {
            if (_terminal == null)
            {
                var messageFactory = new EpasMessageFactory(_terminalConfiguration.Tid, Environment.MachineName);
                var client = new WestTerminalClient(messageFactory, _terminalConfiguration);
                _terminal = new WestPaymentTerminal(client, messageFactory, _terminalConfiguration);
            }

            return await _terminal.PaymentAsync(amount);
        }


        /// <summary>
        /// Contains no await, so it completes synchronously after sending the event.
        /// </summary>
        public async Task ConfirmPayment()
        {
            Log.Info($"WestPay Confirming payment of order '{_orderReference}'");
            SendEvent(TransactionEventFactory.CreatePaymentConfirmationCompletedEvent());
        }

        /// <summary>
        /// Only transactionToken reaches the terminal; paymentAuthDateTime appears only in the log.
        /// </summary>
        public async Task VoidPayment(string transactionToken, string paymentAuthDateTime, decimal amount = 0)
        {
            Log.Info($"WestPay refund/cancel payment of transactionToken: '{transactionToken}, paymentAuthDateTime: '{paymentAuthDateTime}'");
            // Throws InvalidOperationException before contacting the terminal if no reservation
            // succeeded or a void already succeeded.
            ThrowExceptionIfPaymentHasNotBeenReserved("void");

            // attempt starts at 1 and rises after each failure, so three failures give 2, 3, then
            // 4, and the loop stops after three calls. Exceptions from the annul call are not
            // retried.
            var retries = 3;
            var attempt = 1;
            try
            {
                PaymentAnnulmentResult westPaymentAnnulmentResult;



                do
                {
                    westPaymentAnnulmentResult = await AnnulWestPayPayment(transactionToken);

                    if (westPaymentAnnulmentResult.Success)
                    {
                        Log.Info($"WestPay refund/cancel payment of transactionToken '{transactionToken}' was successful.");
                    }
                    else
                    {
                        Log.Error($"WestPay refund/cancel payment of transactionToken '{transactionToken}' failed!.");
                        attempt++;
                    }

                } while (!westPaymentAnnulmentResult.Success && attempt <= retries);

                if (!westPaymentAnnulmentResult.Success)
                {
                    Log.Error($"WestPay refund/cancel failed after {retries} attempts.");
                    // The reserved flag stays set, so VoidPayment can be called again.
                    throw new Exception($"WestPay refund/cancel failed after {retries} attempts.");
                }

                _hasReservedPayment = false;

            }
            catch (Exception e)
            {
                Log.Error("Exception caught: " + e);
                throw;
            }
        }

        /// <summary>
        /// Creates a terminal on first use if none exists yet.
        /// </summary>
        private async Task<PaymentAnnulmentResult> AnnulWestPayPayment(string transactionToken)
        {
            if (_terminal == null)
            {
                var messageFactory = new EpasMessageFactory(_terminalConfiguration.Tid, Environment.MachineName);
                var client = new WestTerminalClient(messageFactory, _terminalConfiguration);
                _terminal = new WestPaymentTerminal(client, messageFactory, _terminalConfiguration);
            }

            return await _terminal.AnnulPaymentAsync(transactionToken);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Logs the event as indented JSON. With no connector, the event is only logged.
        /// </summary>
        private void SendEvent(object eventData)
        {
            Log.Info("RENVIDEX payment event :" + JsonConvert.SerializeObject(eventData, Formatting.Indented));

            _transactionSocketConnector?.Send(eventData);
        }

        private void ThrowExceptionIfPaymentReservationHasAlreadyStarted()
        {
            if (_hasStartedReservePayment)
            {
                throw new InvalidOperationException("Cannot reserve payment using the same PaymentHandler object more than once");
            }
        }

        private void ThrowExceptionIfPaymentHasNotBeenReserved(string actionName)
        {
            if (!_hasReservedPayment)
            {
                throw new InvalidOperationException($"Cannot {actionName} transaction when the payment has not yet been reserved");
            }
        }
    }
}

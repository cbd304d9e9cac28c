/*
 * Acts like a payment handler without any terminal, sending the same transaction events and
 * returning made-up card details. ReservePayment, ConfirmPayment and VoidPayment keep the same
 * rules as the real handler: reserve once, and confirm or void only after a reservation. The event
 * contract decides whether the full card sequence is played with delays or only the completion
 * event is sent. An app setting can force VoidPayment to fail, and reconciliation always reports
 * success.
 */
using System;
using System.Configuration;
using System.Threading.Tasks;
using TORMEVEL.TransactionConnector;
using log4net;
using Newtonsoft.Json;

namespace TORMEVEL.PaymentHandlers
{
	public class FakeChipDnaPaymentHandler : IPaymentHandler, IReconcilable
	{
		private readonly string _orderReference;
		private readonly TransactionSocketConnector _transactionSocketConnector;
		private bool _hasStartedReservePayment = false;
		private bool _hasReservedPayment = false;
		private TransactionCancellationToken _transactionCancellationToken;

		/// <summary>
		/// Only the exact string "Detailed" plays the full card sequence, and any other value goes
		/// straight to completion; a null value throws when compared.
		/// </summary>
		private string _eventContract;

		/// <summary>
		/// Always false, so no caller ever waits for a card here.
		/// </summary>
		public bool IsCardInsideSlot { get { return false; } }

		private static readonly ILog Log = LogManager.GetLogger(typeof(FakeChipDnaPaymentHandler));
		public FakeChipDnaPaymentHandler(string orderReference, TransactionSocketConnector transactionSocketConnector, TransactionCancellationToken transactionCancellationToken, string eventContract)
		{
			_orderReference = orderReference;
			_transactionSocketConnector = transactionSocketConnector;
			_transactionCancellationToken = transactionCancellationToken;
			_eventContract = eventContract;
		}

		private void SendEvent(object eventData)
		{
			Log.Info($"FAKE payment event :{JsonConvert.SerializeObject(eventData, Formatting.Indented)}");
			// With a null connector the event is only logged.
			_transactionSocketConnector?.Send(eventData);
		}

		public async Task ConfirmPayment()
		{
			ThrowExceptionIfPaymentHasNotBeenReserved("confirm");

			Log.Warn($"FAKE Confirming payment of order '{_orderReference}'");
			SendEvent(TransactionEventFactory.CreatePaymentConfirmationCompletedEvent());
		}

		public async Task<PaymentReservationResult> ReservePayment(PaymentRequestData paymentRequest)
		{
			ThrowExceptionIfPaymentReservationHasAlreadyStarted();
			_hasStartedReservePayment = true;

			Log.Warn($"FAKE reserving payment of order '{_orderReference}'");

			_transactionCancellationToken.Token.ThrowIfCancellationRequested();

			// The Detailed timeline, with cancellation checked before each event: card requested
			// after 0.5 s, inserted 2 s later, PIN entry started 1 s later, and reservation
			// started 3 s after that. With the final 0.5 s, the whole run takes about 7 s.
			if (_eventContract.Equals("Detailed"))
			{
				await Task.Delay(500);
				_transactionCancellationToken.Token.ThrowIfCancellationRequested();
				SendEvent(TransactionEventFactory.CreateCardRequestedEvent());
				await Task.Delay(2000);
				_transactionCancellationToken.Token.ThrowIfCancellationRequested();
				SendEvent(TransactionEventFactory.CreateCardInsertedEvent());
				await Task.Delay(1000);
				_transactionCancellationToken.Token.ThrowIfCancellationRequested();
				SendEvent(TransactionEventFactory.CreatePinEntryStartedEvent());
				await Task.Delay(3000);
				// The point of no return is passed just before the last cancellation check, in
				// step with the real handler's "onlineauthrequested" update.
				_transactionCancellationToken.PointOfNoReturnHasPassed();
				_transactionCancellationToken.Token.ThrowIfCancellationRequested();
				SendEvent(TransactionEventFactory.CreatePaymentReservationStartedEvent());
			}

			// No cancellation check follows this delay, so completion is always reported once this
			// point is reached.
			await Task.Delay(500);
			SendEvent(TransactionEventFactory.CreatePaymentReservationCompletedEvent());

			_hasReservedPayment = true;

			// The amount echoes the request; each call gets a new GUID reference and the current
			// UTC time in yyyyMMddHHmmss format.
			return new PaymentReservationResult()
			{
				CardIssuer = "MasterCard",
				ExpiryDate = "0101",
				MaskedCardNumber = "**** **** **** ****",
				PaymentAuthDateTime = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"),
				TotalAmount = paymentRequest.Amount,
				TransactionReference = Guid.NewGuid().ToString()
			};
		}

		public async Task VoidPayment(string transactionToken, string paymentAuthDateTime = null, decimal amount = 0)
		{
			// The setting is checked before the reservation state, so a true setting fails every
			// void.
			ThrowExceptionIfFailVoidPaymentSettingIsTrue();
			ThrowExceptionIfPaymentHasNotBeenReserved("void");
			Log.Warn($"FAKE voiding payment of order '{_orderReference}'");
		}


		private void ThrowExceptionIfFailVoidPaymentSettingIsTrue()
		{
			// The setting must be present and hold a bool value; bool.Parse throws otherwise.
			if (bool.Parse(ConfigurationManager.AppSettings["TORMEVEL.FakePayments.FailVoidPayment"]))
			{
				throw new InvalidOperationException($"VoidPayment failed because app setting TORMEVEL.FakePayments.FailVoidPayment is set to true");
			}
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

		public Task WaitUntilCardIsNotInsideSlot()
		{
			return Task.FromResult(true);
		}

		public void Dispose()
		{

		}

		public bool PerformReconciliation()
		{
			Log.Info("FakeChipDnaPaymentHandler PerformReconciliation()");
			return true;
		}
	}
}

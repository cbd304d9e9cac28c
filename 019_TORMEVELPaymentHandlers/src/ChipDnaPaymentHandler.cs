/*
 * Runs one card payment reservation over a ClientHelper connection. It turns the client's update,
 * notification, error and finished events into transaction events and sends them on the
 * TransactionSocketConnector. ReservePayment may run only once: it starts the transaction and
 * awaits a TaskCompletionSource that the finished, error or cancellation path completes, and when
 * the payment is approved it waits for the card to leave the slot before returning. The flags for
 * card inserted, card removed, reserved and failed are shared between the awaiting method and the
 * event callbacks, and they decide when the long-lived client is disposed. ConfirmPayment and
 * VoidPayment each open a short-lived ClientHelper and use the reference taken from the approved
 * response.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zaltavex.ChipDna;
using TORMEVEL.PaymentHandlers.ChipDNA;
using TORMEVEL.TransactionConnector;
using EventParameters = Zaltavex.ChipDna.EventParameters;
using log4net;
using Newtonsoft.Json;
using ParameterSet = Zaltavex.ChipDna.ParameterSet;

namespace TORMEVEL.PaymentHandlers
{
	public class ChipDnaPaymentHandler : IPaymentHandler
	{
		/// <summary>
		/// Set once, under the lock below, so the card-removal-requested event is produced at most
		/// once, whether the client's update or WaitUntilCardIsNotInsideSlot gets there first.
		/// </summary>
		private bool _hasCardRemovalBeenRequested = false;
		private readonly object _hasCardRemovalBeenRequestedLockObject = new object();
		private bool _hasStartedReservePayment = false;
		private bool _hasReservedPayment = false;
		/// <summary>
		/// Set only by the "inserted" update; it picks the PIN timeout or card insertion timeout
		/// error and decides whether removal must be awaited.
		/// </summary>
		private bool _isCardInserted = false;
		private bool _hasCardBeenRemoved = false;
		private bool _hasPaymentFailed = false;
		private readonly string _orderReference;
		private readonly ChipDnaClientConfiguration _chipDnaClientConfiguration;
		private TransactionSocketConnector _transactionSocketConnector;
		/// <summary>
		/// Created in ReservePayment and set to null once disposed, so every dispose path can check
		/// it for null and skip work already done.
		/// </summary>
		private ClientHelper _chipDnaClient;
		private TransactionCancellationToken _transactionCancellationToken;
		/// <summary>
		/// Taken from REFERENCE in an approved response; ConfirmPayment and VoidPayment send it
		/// back to identify the transaction.
		/// </summary>
		private string _transactionReference = null;


		/// <summary>
		/// Keys are the lower-cased UPDATE or NOTIFICATION value. Each factory may change handler
		/// state and returns the event to send, or null to send nothing. Only
		/// "cardremovalrequested" can return null, after its first use. "onlineauthrequested" marks
		/// the point of no return on the cancellation token. "removed" wakes
		/// WaitUntilCardIsNotInsideSlot and may release the client.
		/// </summary>
		private static readonly Dictionary<string, Func<ChipDnaPaymentHandler, object>> _updateOrNotificationCodeToEventFactoryDictionary =
			new Dictionary<string, Func<ChipDnaPaymentHandler, object>>
			{
				{ "cardrequested", _ => TransactionEventFactory.CreateCardRequestedEvent() },
				{ "inserted", paymentHandler => { paymentHandler._isCardInserted = true; return TransactionEventFactory.CreateCardInsertedEvent(); } },
				{ "pinentrystarted", _ => TransactionEventFactory.CreatePinEntryStartedEvent() },
				{ "onlineauthrequested", paymentHandler => { paymentHandler._transactionCancellationToken.PointOfNoReturnHasPassed(); return TransactionEventFactory.CreatePaymentReservationStartedEvent(); } },
				{ "cardremovalrequested", paymentHandler => paymentHandler.GetCardRemovalRequestedEventOrNull() },
				{ "removed", paymentHandler => { paymentHandler.HasCardBeenRemoved = true; DisposeChipDnaClientIfAllExpectedEventsHaveBeenReceived(paymentHandler); return TransactionEventFactory.CreateCardRemovalCompletedEvent(); } },
			};


		/// <summary>
		/// The setter raises HasCardBeenRemovedChanged only when the value changes; only "removed"
		/// sets it, to true, so the event fires at most once.
		/// </summary>
		public bool HasCardBeenRemoved
		{
			get { return _hasCardBeenRemoved; }
			private set
			{
				if (_hasCardBeenRemoved != value)
				{
					_hasCardBeenRemoved = value;
					HasCardBeenRemovedChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Completes once the card is out of the slot, at once when none was inserted. The handler
		/// subscribes before checking the flag, so a removal that lands between the check and the
		/// await is still seen.
		/// </summary>
		private async Task WaitUntilCardIsNotInsideSlot()
		{
			var tcs = new TaskCompletionSource<bool>();
            
			EventHandler cardRemovalDelegate = (_, __) =>
			{
				if (HasCardBeenRemoved)
				{
					tcs.SetResult(true);
				}
			};
			HasCardBeenRemovedChanged += cardRemovalDelegate;
			// Returns at once when the card is already out or was never inserted, for example when
			// the reservation failed before a card went in.
			if (HasCardBeenRemoved || !_isCardInserted)
			{
				HasCardBeenRemovedChanged -= cardRemovalDelegate;
				return;
			}

			// Requests removal here only if the client's own cardremovalrequested update has not
			// already done so.
			var cardRemovalRequestedEvent = GetCardRemovalRequestedEventOrNull();
			if (cardRemovalRequestedEvent != null)
			{
				_transactionSocketConnector.Send(cardRemovalRequestedEvent);
			}

			await tcs.Task.ConfigureAwait(false);
			// Unsubscribes after the wait so the completed TaskCompletionSource is not touched
			// again.
			HasCardBeenRemovedChanged -= cardRemovalDelegate;
		}

		/// <summary>
		/// Double-checked lock: the first caller gets the event and every later caller gets null.
		/// </summary>
		private object GetCardRemovalRequestedEventOrNull()
		{
			if (!_hasCardRemovalBeenRequested)
			{
				lock (_hasCardRemovalBeenRequestedLockObject)
				{
					if (!_hasCardRemovalBeenRequested)
					{
						_hasCardRemovalBeenRequested = true;
						return TransactionEventFactory.CreateCardRemovalRequestedEvent();
					}
				}
			}

			return null;
		}

		public event EventHandler HasCardBeenRemovedChanged;

		/// <summary>
		/// The only way to build a handler, because the constructor is private; it rejects a blank
		/// order reference, and the other arguments are stored as given.
		/// </summary>
		public static ChipDnaPaymentHandler Create(string orderReference, ChipDnaClientConfiguration clientConfiguration, TransactionSocketConnector transactionSocketConnector, TransactionCancellationToken transactionCancellationToken)
		{
			if (string.IsNullOrWhiteSpace(orderReference))
			{
				throw new ArgumentException("Order reference must be provided", nameof(orderReference));
			}

			return new ChipDnaPaymentHandler(orderReference, clientConfiguration, transactionSocketConnector, transactionCancellationToken);
		}

		private static readonly ILog Log = LogManager.GetLogger(typeof(ChipDnaPaymentHandler));

		private ChipDnaPaymentHandler(string orderReference, ChipDnaClientConfiguration chipDnaClientConfiguration, TransactionSocketConnector transactionSocketConnector, TransactionCancellationToken transactionCancellationToken)
		{
			_orderReference = orderReference;
			_chipDnaClientConfiguration = chipDnaClientConfiguration;
			_transactionSocketConnector = transactionSocketConnector;
			_transactionCancellationToken = transactionCancellationToken;
		}
       
		private void WriteEventToTransactionSocket(object eventData)
		{
			Log.Info($"Transaction for order '{_orderReference}' sent a update: {JsonConvert.SerializeObject(eventData)}");
			_transactionSocketConnector.Send(eventData);
		}

		/// <summary>
		/// Double-checked lock so that only the first of the finished, error or cancellation paths
		/// completes the task; later attempts are ignored instead of making SetResult throw. The
		/// flag is a local captured by ReservePayment's delegates and passed by reference.
		/// </summary>
		private void SetTaskResultIfNotAlreadySet<T>(TaskCompletionSource<T> task, T result, object taskResultSettingLockObject, ref bool taskResultSettingStatus)
		{
			if (!taskResultSettingStatus)
			{
				lock (taskResultSettingLockObject)
				{
					if (!taskResultSettingStatus)
					{
						taskResultSettingStatus = true;
						task.SetResult(result);
					}
				}
			}
		}

		private void SetTaskExceptionIfNotAlreadySet<T>(TaskCompletionSource<T> task, Exception exception, object taskResultSettingLockObject, ref bool taskResultSettingStatus)
		{
			if (!taskResultSettingStatus)
			{
				lock (taskResultSettingLockObject)
				{
					if (!taskResultSettingStatus)
					{
						taskResultSettingStatus = true;
						task.SetException(exception);
					}
				}
			}
		}
    
		public async Task<PaymentReservationResult> ReservePayment(PaymentRequestData paymentRequest)
		{
			Log.Info($"Transaction Starting for payment '{JsonConvert.SerializeObject(paymentRequest, Formatting.Indented)}'");
          
			// The flag is set before the null check, so even a call with a null request uses up
			// the handler.
			ThrowExceptionIfPaymentReservationHasAlreadyStarted();
			_hasStartedReservePayment = true;
            
			if (paymentRequest == null)
			{
				throw new ArgumentNullException(nameof(paymentRequest));
			}
			var tcs = new TaskCompletionSource<EventParameters>();

			bool hasTaskResultBeenSet = false;
            
			var taskResultSettingLockObject = new object();

			EventHandler<EventParameters> TransactionFinishedDelegate = (sender, e) =>
			{
                Log.Info($"Transaction for order '{_orderReference}' finished with the following details: {JsonConvert.SerializeObject(Helpers.ListToObject(e.ToList()))}");
				SetTaskResultIfNotAlreadySet(tcs, e, taskResultSettingLockObject, ref hasTaskResultBeenSet);
			};

			// Marks failure before faulting the task, so the client may be released while the
			// awaiting code is still unwinding.
			EventHandler<ClientHelperErrorEventArgs> ErrorEventDelegate = (sender, e) =>
			{
				Log.Error($"Transaction for order '{_orderReference}' threw an exception", e.RaisedException);
				OnPaymentFailed();
				SetTaskExceptionIfNotAlreadySet(tcs, e.RaisedException, taskResultSettingLockObject, ref hasTaskResultBeenSet);
			};

			// Also attached to CardNotificationEvent and CardDetailsEvent, so all three kinds of
			// event go through HandleTransactionUpdate.
			EventHandler<EventParameters> TransactionUpdateDelegate = (sender, e) =>
			{
                var dictedEvents = Helpers.ListToObject(e.ToList());
                Log.Info($"Transaction for order '{_orderReference}' sent a update: {JsonConvert.SerializeObject(dictedEvents)}");
				HandleTransactionUpdate(e);
			};

			ParameterSet paymentParameters;
			
			try
			{
				// Cancellation is checked before the client is created and again just before the
				// transaction starts, so a cancel before that point never starts the terminal.
				_transactionCancellationToken.Token.ThrowIfCancellationRequested();
				_chipDnaClient = CreateClientHelper();
				_chipDnaClient.TransactionUpdateEvent += TransactionUpdateDelegate;
				_chipDnaClient.ErrorEvent += ErrorEventDelegate;
				_chipDnaClient.TransactionFinishedEvent += TransactionFinishedDelegate;
				_chipDnaClient.CardNotificationEvent += TransactionUpdateDelegate;
				_chipDnaClient.CardDetailsEvent += TransactionUpdateDelegate;

				paymentParameters = GetPaymentParameters(paymentRequest);
				_transactionCancellationToken.Token.ThrowIfCancellationRequested();
				StartChipDNATransaction(_chipDnaClient, paymentParameters);

				// Registered after the start; if the token is already cancelled, Register runs the
				// callback at once, and the await then throws OperationCanceledException.
				var cancellationRegistration = _transactionCancellationToken.Token.Register(() =>
				{
					SetTaskExceptionIfNotAlreadySet(tcs, new OperationCanceledException(), taskResultSettingLockObject, ref hasTaskResultBeenSet);
				});

				// Resumes with the finished event's parameters, or rethrows the exception from the
				// error event or the cancellation.
				var transactionResponse = await tcs.Task.ConfigureAwait(false);

				cancellationRegistration.Dispose();
				string GetTransactionResponseParameter(string parameterName) => GetParameterValueOrNull(transactionResponse, parameterName);
				
				if (transactionResponse.GetValue("TRANSACTION_RESULT", out string transactionResult))
				{
					if ("APPROVED".Equals(transactionResult, StringComparison.InvariantCultureIgnoreCase))
					{
						// The order matters: the reserved flag must be set before the dispose
						// check, so the client is released now if the card is already out;
						// otherwise the "removed" update releases it later.
						WriteEventToTransactionSocket(TransactionEventFactory.CreatePaymentReservationCompletedEvent());
						_transactionReference = GetTransactionResponseParameter("REFERENCE");
						_hasReservedPayment = true;
						DisposeChipDnaClientIfAllExpectedEventsHaveBeenReceived(this);
						await WaitUntilCardIsNotInsideSlot().ConfigureAwait(false);

						return new PaymentReservationResult
						{
							CardIssuer = GetTransactionResponseParameter("CARD_SCHEME_ID"),
							ExpiryDate = GetTransactionResponseParameter("EXPIRY_DATE"),
							MaskedCardNumber = GetTransactionResponseParameter("PAN_MASKED"),
							PaymentAuthDateTime = GetTransactionResponseParameter("AUTH_DATE_TIME"),
							TotalAmount = int.TryParse(GetTransactionResponseParameter("TOTAL_AMOUNT"), out int totalAmount) ? totalAmount/100m : 0,
							TransactionReference = _transactionReference
						};
					}

					var transactionError = GetTransactionResponseParameter("ERRORS");
					Log.Warn($"Payment reservation failed for order {_orderReference}. Result: {transactionResult}, Error: {transactionError}");

					// A declined card that was inserted is still in the slot, so the method waits
					// for its removal before failing, leaving the screen in step with the card.
					await WaitUntilCardIsNotInsideSlot().ConfigureAwait(false);
					// By now the card is out, so this failure mark also releases the client.
					OnPaymentFailed();
					throw new TransactionNotApprovedException(transactionResult, transactionError);
				}

				// The exceptions thrown here are caught below and call OnPaymentFailed again; a
				// repeat does no harm because the client reference is already null.
				OnPaymentFailed();
				throw new Exception("Could not retrieve any transaction result from the transaction response");
			}
			catch(OperationCanceledException)
			{
				// Sets only the failed flag; the client is released by a later check of the flags
				// or by Dispose.
				_hasPaymentFailed = true;
				throw;
			}
			catch
			{
				OnPaymentFailed();
				throw;
			}
		}

		/// <summary>
		/// Marks the reservation as failed and releases the client once the card is out or was
		/// never inserted.
		/// </summary>
		private void OnPaymentFailed()
		{
			_hasPaymentFailed = true;
			DisposeChipDnaClientIfAllExpectedEventsHaveBeenReceived(this);
		}

		/// <summary>
		/// An ERRORS entry in the start response becomes an exception, which ReservePayment's
		/// general catch handles.
		/// </summary>
		private static void StartChipDNATransaction(ClientHelper client, ParameterSet parameters)
		{
			var response = client.StartTransaction(parameters);

			if (response.GetValue("ERRORS", out string errors))
			{
				Log.ErrorFormat("Errors Starting Transaction ->{0}", errors);
				throw new Exception(errors);
			}

			Log.Info("Transaction Started");
		}

		private ParameterSet GetPaymentParameters(PaymentRequestData paymentRequest)
		{
			var paymentParameters = new ParameterSet();
			paymentParameters.Add("TRANSACTION_TYPE", "Sale");
			// AMOUNT is sent in minor units and the cast truncates: 12.345 becomes 1234.
			paymentParameters.Add("AMOUNT", (int)(paymentRequest.Amount * 100));
			
			// The reference is cut to its first 50 characters and colons become underscores, so
			// "order:7" is sent as "order_7".
			var orderReference = _orderReference.Length > 50 ? _orderReference.Substring(0, 50) : _orderReference ;
			paymentParameters.Add("REFERENCE", orderReference.Replace(":","_"));

			var parameters = paymentParameters.ToList();
			foreach(var parameter in parameters)
			{
				Log.Debug($"Payment parameter for order '{_orderReference}': [ \"{parameter.Key}\": \"{parameter.Value}\"]");
			}

			return paymentParameters;
		}

		/// <summary>
		/// Error updates mark the payment failed and send an error event, but they do not complete
		/// the awaited task; ReservePayment still depends on the finished event, the error event or
		/// cancellation to resume.
		/// </summary>
		private void HandleTransactionUpdate(EventParameters parameters)
		{
			if (parameters.ContainsKey("ERROR") && parameters.GetValue("ERROR", out string error))
			{
				// The CardHolderActionTimedOut error is split by _isCardInserted: with a card in,
				// it was PIN entry that timed out; without one, it was card insertion.
				if ("CardHolderActionTimedOut".Equals(error, StringComparison.CurrentCultureIgnoreCase))
				{
					if (_isCardInserted)
					{
						OnPaymentFailed();
						Log.Info($"User pin entry timed out for order reference {_orderReference}");
						WriteEventToTransactionSocket(TransactionErrorFactory.CreatePinEntryTimedOutError());
					}
					else
					{
						OnPaymentFailed();
						Log.Info($"User card insertion timed out for order reference {_orderReference}");
						WriteEventToTransactionSocket(TransactionErrorFactory.CreateCardInsertionTimedOutError());
					}
				}
				else
				{
					OnPaymentFailed();
					Log.Error($"An error occured while handling payment ('{error}') for order reference {_orderReference}.");
					WriteEventToTransactionSocket(TransactionErrorFactory.CreatePaymentReservationFailedError());
				}
			}
			else if (_updateOrNotificationCodeToEventFactoryDictionary.ContainsKey(GetParameterValueOrNull(parameters, "UPDATE")?.ToLower() ?? GetParameterValueOrNull(parameters,"NOTIFICATION")?.ToLower() ?? string.Empty))
			{
				// Repeats the same key lookup; a null result, such as a second removal request,
				// sends nothing.
				var eventData = _updateOrNotificationCodeToEventFactoryDictionary[GetParameterValueOrNull(parameters, "UPDATE")?.ToLower() ?? GetParameterValueOrNull(parameters, "NOTIFICATION")?.ToLower() ?? string.Empty].Invoke(this);
				if (eventData != null)
				{
					WriteEventToTransactionSocket(eventData);
				}
			}
			else
			{
				Log.Info($"Ignored payment event for order reference {_orderReference}");
			}
		}

		/// <summary>
		/// Static so the dictionary's factories can call it. The client is released only when the
		/// outcome is known (reserved or failed) and no card is left in the slot (removed or never
		/// inserted).
		/// </summary>
		private static void DisposeChipDnaClientIfAllExpectedEventsHaveBeenReceived(ChipDnaPaymentHandler paymentHandler)
		{
			if (paymentHandler._hasReservedPayment || paymentHandler._hasPaymentFailed)
			{
				if (paymentHandler.HasCardBeenRemoved || !paymentHandler._isCardInserted)
				{
					if (paymentHandler._chipDnaClient != null)
					{
						paymentHandler._chipDnaClient.Dispose();
						paymentHandler._chipDnaClient = null;
					}
				}
			}
		}

		private string GetParameterValueOrNull(EventParameters parameters, string parameterName)
		{
			if (parameters.GetValue(parameterName, out var parameterValue))
			{
				return parameterValue;
			}

			return null;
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
			if(!_hasReservedPayment)
			{
				throw new InvalidOperationException($"Cannot {actionName} transaction when the payment has not yet been reserved");
			}
		}

		/// <summary>
		/// Wraps any constructor failure in an exception that keeps the original as its inner
		/// exception.
		/// </summary>
		private ClientHelper CreateClientHelper()
		{
			try
			{
				return new ClientHelper(_chipDnaClientConfiguration.TerminalId, _chipDnaClientConfiguration.ServerAddress, _chipDnaClientConfiguration.ServerPort);
			}
			catch(Exception exception)
			{
				Log.Error($"Failed creating the ChipDNA Client Helper", exception);
				throw new Exception("Failed creating the ChipDNA Client Helper, see inner exception for details", exception);
			}
		}
        
		/// <summary>
		/// Uses its own ClientHelper, which the using block disposes; an ERRORS entry throws, and
		/// the completion event is sent only after a successful confirmation.
		/// </summary>
		public async Task ConfirmPayment()
		{
			ThrowExceptionIfPaymentHasNotBeenReserved("confirm");

			using (var client = CreateClientHelper())
			{
				Log.Info($"Confirming transaction for order '{_orderReference}' (transaction reference: '{_transactionReference}')");
				var orderParameters = new ParameterSet();
				orderParameters.Add("REFERENCE", _transactionReference);
				var response = client.ConfirmTransaction(orderParameters);

				if (response.GetValue("ERRORS", out string errors))
				{
					throw new Exception(errors);
				}

				Log.Info($"Transaction for order '{_orderReference}' Confirmed (transaction reference: '{_transactionReference}')");

				WriteEventToTransactionSocket(TransactionEventFactory.CreatePaymentConfirmationCompletedEvent());
			}
		}

		/// <summary>
		/// Voids the reservation by the stored transaction reference on a new ClientHelper; unlike
		/// confirmation, it sends no event on success.
		/// </summary>
		public async Task VoidPayment(string transactionToken, string paymentAuthDateTime = null, decimal amount = 0)
		{
			ThrowExceptionIfPaymentHasNotBeenReserved("void");

			using (var client = CreateClientHelper())
			{
				Log.Info($"Voiding transaction for order '{_orderReference}' (transaction reference: '{_transactionReference}')");
				var orderParameters = new ParameterSet();
				orderParameters.Add("REFERENCE", _transactionReference);
				var response = client.VoidTransaction(orderParameters);

				if (response.GetValue("ERRORS", out string errors))
				{
					throw new Exception(errors);
				}

				Log.Info($"Transaction for order '{_orderReference}' voided (transaction reference: '{_transactionReference}')");
			}
		}

		/// <summary>
		/// Releases the reservation client if no event path has done so yet; calling it again does
		/// nothing.
		/// </summary>
		public void Dispose()
		{
			if (_chipDnaClient != null)
			{
				_chipDnaClient.Dispose();
				_chipDnaClient = null;
			}
		}
	}
}

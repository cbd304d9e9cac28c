/*
 * Reserves, confirms and reverses card payments on an Adyen payment terminal through the Terminal
 * API, either over the cloud endpoint or directly to the terminal's local endpoint with encrypted
 * messages. The constructor derives a numeric service ID from the order reference and builds the
 * client config. Each request header copies that service ID, which is incremented for every
 * follow-up message. ReservePayment may run once per instance; if the payment call fails at HTTP
 * level, it polls with status requests and reads the payment out of the repeated response. Receipt
 * lines are mapped into a PaymentReservationResult, events go to the socket connector, and
 * VoidPayment needs a prior successful reservation.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Adyen.Model.Nexo;
using Adyen.Service;
using Adyen;
using TORMEVEL.Contracts;
using Adyen.Model.Nexo.Message;
using Adyen.Security;
using TORMEVEL.PaymentHandlers;
using TORMEVEL.TransactionConnector;
using Config = Adyen.Config;

namespace TORMEVEL.Integrations.Adyen
{
	public class AdyenPaymentHandler : IPaymentHandler, IDisposable
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(AdyenPaymentHandler));

		private AdyenPaymentHandlerConfiguration _config;
		private readonly DesiredKioskSettings _desiredKioskSettings;
		/// <summary>
		/// Static, so constructing another handler replaces the value every instance uses; only the
		/// local endpoint calls pass it.
		/// </summary>
		private static EncryptionCredentialDetails _encryptionCredentialDetails;
		private readonly string _orderReference;
		/// <summary>
		/// Digit string placed in each message header and incremented with long.Parse before each
		/// status request and reversal, so it must stay parseable as a long.
		/// </summary>
		private string _serviceId;
		private readonly string _terminalId;
		private readonly DesiredAdyenSettings _adyenSettings;
		/// <summary>
		/// Static Adyen client config shared by all instances and rebuilt in each constructor for
		/// the chosen endpoint type.
		/// </summary>
		private static Config _adyenConfig;
		private TransactionSocketConnector _transactionSocketConnector;
		/// <summary>
		/// Set only after a successful reservation; VoidPayment refuses to run until it is true.
		/// </summary>
		private bool _hasReservedPayment;
		/// <summary>
		/// Set at the start of ReservePayment even if the reservation later fails, so a failed
		/// handler cannot reserve again.
		/// </summary>
		private bool _hasStartedReservePayment;
		private TransactionCancellationToken _transactionCancellationToken;
		private CardIssuerMapper _cardIssuerMapper;

		public AdyenPaymentHandler(string orderReference, TransactionSocketConnector transactionSocketConnector, TransactionCancellationToken transactionCancellationToken, string eventContract, DesiredKioskSettings desiredKioskSettings, DesiredAdyenSettings adyenSettings)
		{
			_transactionSocketConnector = transactionSocketConnector;
			_transactionCancellationToken = transactionCancellationToken;
			_orderReference = orderReference;
			_desiredKioskSettings = desiredKioskSettings;
			_adyenSettings = adyenSettings;
			_terminalId = _adyenSettings.POIID;
			
			// Takes the last dash-separated segment trimmed to its final 10 characters:
			// "shop-A1-9876543210123" gives "6543210123". A reference without a dash, or the
			// literal "fakeorderreference", falls back to ticks.
			if (_orderReference != "fakeorderreference" && _orderReference.Split('-').Length > 1)
			{
				_serviceId = GetLast(_orderReference.Split('-').Last(), 10);
			}
			else
			{
				// Current tick counts have 18 digits, so skipping the first 8 characters leaves
				// the last 10.
				_serviceId = DateTime.UtcNow.Ticks.ToString().Substring(8);
			}

			// Any Environment other than "Test" selects Live, and any UseEndpointType other than
			// "Local" selects Cloud; KeyVersion must parse as an integer or the constructor
			// throws.
			_config = new AdyenPaymentHandlerConfiguration()
			{
				Environment = _adyenSettings.Environment == "Test" ? global::Adyen.Model.Enum.Environment.Test : global::Adyen.Model.Enum.Environment.Live,
				UseEndpointType = _adyenSettings.UseEndpointType == "Local" ? EndpointTypeEnum.Local : EndpointTypeEnum.Cloud,
				CloudEndpoint = _adyenSettings.AdyenCloudEndpoint,
				MerchantAccount = _adyenSettings.MerchantAccount,
				XApiKey = _adyenSettings.XApiKey,
				KeyIdentifier = _adyenSettings.KeyIdentifier,
				Password = _adyenSettings.Password,
				KeyVersion = Int32.Parse(_adyenSettings.KeyVersion)
			};

			// UseEndpointType is always Cloud or Local, so one branch always runs: cloud uses the
			// cloud API endpoint, local uses the terminal's own endpoint.
			if (_config.UseEndpointType == EndpointTypeEnum.Cloud)
			{
				_adyenConfig = new Config()
				{
					CloudApiEndPoint = _config.CloudEndpoint,
					Environment = _config.Environment,
					MerchantAccount = _config.MerchantAccount,
					XApiKey = _config.XApiKey
				};
			}
			else if (_config.UseEndpointType == EndpointTypeEnum.Local)
			{
				_adyenConfig = new Config()
				{
					Endpoint = _adyenSettings.TerminalLocalEndpoint,
					Environment = _config.Environment,
					MerchantAccount = _config.MerchantAccount,
					XApiKey = _config.XApiKey
				};
			}

			_encryptionCredentialDetails = new EncryptionCredentialDetails()
			{
				AdyenCryptoVersion = 1,
				KeyIdentifier = _config.KeyIdentifier,
				Password = _config.Password,
				KeyVersion = _config.KeyVersion
			};

			// A null CardIssuerMapping passes a null list to the mapper; otherwise each entry
			// becomes a RegexMapping from its From and To values.
			_cardIssuerMapper = new CardIssuerMapper(adyenSettings.CardIssuerMapping?.Select(a => new RegexMapping(a.From, a.To)).ToList());
		}

		/// <summary>
		/// Returns the final `last` characters, or the whole string when it is not longer: "abc"
		/// with 10 gives "abc".
		/// </summary>
		private string GetLast(string source, int last)
		{
			return last >= source.Length ? source : source.Substring(source.Length - last);
		}

		/// <summary>
		/// Sends one payment request and turns the terminal's answer into a
		/// PaymentReservationResult. A declined or cancelled payment throws with that partly filled
		/// result attached; only success sends the completion event and allows VoidPayment.
		/// </summary>
		public async Task<PaymentReservationResult> ReservePayment(PaymentRequestData paymentRequestData)
		{
			// The check runs before the flag is set, so a second call on the same instance is
			// rejected.
			ThrowExceptionIfPaymentReservationHasAlreadyStarted();
			_hasStartedReservePayment = true;
			Log.Info($"Adyen reserving payment of order '{paymentRequestData}' - Amount: {paymentRequestData.Amount}");
			// Cancellation is checked once, before any terminal traffic; after this point the
			// request runs to completion.
			_transactionCancellationToken.Token.ThrowIfCancellationRequested();

			try
			{
				// The sale transaction ID is the current service ID, the same one the status
				// requests later reference to find this payment.
				SaleToPOIRequest saleToPOIRequest = new SaleToPOIRequest()
				{
					MessageHeader = CreateMessageHeader(MessageCategoryType.Payment),
					MessagePayload = new PaymentRequest()
					{
						SaleData = new SaleData()
						{
							SaleTransactionID = new TransactionIdentification()
							{
								TransactionID = _serviceId,
								TimeStamp = DateTime.UtcNow
							}
						},
						PaymentTransaction = new PaymentTransaction()
						{
							AmountsReq = new AmountsReq()
							{
								Currency = _desiredKioskSettings.Currency,
				                RequestedAmount = paymentRequestData.Amount,
				            }
						}
					}
					};

				var message = JsonConvert.SerializeObject(saleToPOIRequest);
				Log.Info($"Adyen SaleToPOIRequest: {message}");

				SaleToPOIResponse response = null;
				bool isStatusResponse = false;

				// One client is used for the payment request and every status request that follows
				// it.
				var client = new Client(_adyenConfig);

				try
				{
					// Both APIs are called synchronously; the method only awaits during the retry
					// delay.
					if (_config.UseEndpointType == EndpointTypeEnum.Cloud)
					{
						var service = new PosPaymentCloudApi(client);
						response = service.TerminalApiCloudSync(saleToPOIRequest);
					}
					else if (_config.UseEndpointType == EndpointTypeEnum.Local)
					{
						var service = new PosPaymentLocalApi(client);
						response = service.TerminalApiLocal(saleToPOIRequest, _encryptionCredentialDetails);
					}
				}
				catch (global::Adyen.HttpClient.HttpClientException ex)
				{
					// An HTTP-level failure leaves the payment outcome unknown, so the terminal is
					// asked for the status of the request with the original service ID instead of
					// resending the payment.
					isStatusResponse = true;

					Log.Debug($"Adyen HttpClientException: {ex}");

					// The counter is checked after each attempt, so up to 11 status requests go
					// out: 10 passes and falls to 9, and so on until 0 fails. Polling also stops
					// once the terminal no longer reports Failure with InProgress.
					int nrTimesToTry = 10;
					string originalServiceID = _serviceId;
					bool hasSentStatusRequest = false;
					do
					{
						if (hasSentStatusRequest)
						{
							// Pauses 4 seconds before every status request except the first.
							await Task.Delay(TimeSpan.FromSeconds(4));
						}
						hasSentStatusRequest = true;

						Log.Debug("Creating TransactionStatusRequest.");
						var saleToPOIRequestTransRequest = new SaleToPOIRequest()
						{
							MessageHeader = CreateMessageHeader(MessageCategoryType.TransactionStatus),
							MessagePayload = new TransactionStatusRequest()
							{
								ReceiptReprintFlag = true,
								DocumentQualifier = new[] { DocumentQualifierType.CashierReceipt, DocumentQualifierType.CustomerReceipt },
								MessageReference = new MessageReference()
								{
									POIID = _terminalId,
									ServiceID = originalServiceID,
									MessageCategory = MessageCategoryType.Payment
								}
							}
						};

						//set the ServiceId to +1 than the previous service id because the ServiceId identifies the TransactionStatusRequest
						saleToPOIRequestTransRequest.MessageHeader.ServiceID = _serviceId = (long.Parse(_serviceId) + 1).ToString();
						Log.Debug($"Sending TransactionStatusRequest to terminal.");

						var messageTransRequest = JsonConvert.SerializeObject(saleToPOIRequestTransRequest);
						Log.Info($"Adyen TransactionStatusRequest: {messageTransRequest}");

						if (_config.UseEndpointType == EndpointTypeEnum.Cloud)
						{
							var service = new PosPaymentCloudApi(client);
							response = service.TerminalApiCloudSync(saleToPOIRequestTransRequest);
						}
						else if (_config.UseEndpointType == EndpointTypeEnum.Local)
						{
							var service = new PosPaymentLocalApi(client);
							response = service.TerminalApiLocal(saleToPOIRequestTransRequest, _encryptionCredentialDetails);
						}
					} while (nrTimesToTry-- > 0 && ((TransactionStatusResponse)response.MessagePayload).Response.Result == ResultType.Failure && ((TransactionStatusResponse)response.MessagePayload).Response.ErrorCondition == ErrorConditionType.InProgress);
				}

				// Reached with a response from either path; exceptions from the status requests
				// themselves go straight to the outer catch.
				if (response == null)
				{
					throw new AdyenPaymentHandlerException("SaleToPOIResponse is null");
				}

				message = JsonConvert.SerializeObject(response);
				Log.Info($"Adyen SaleToPOIResponse: {message}");

				PaymentResponse prPayload = null;
				TransactionStatusResponse trPayload = null;
				bool isSuccess = false;
				ErrorConditionType? errorCondition;
				ResultType resultType;
				string additionalResponsePayLoad = null;

				// A status response carries the payment result nested inside it, and only on
				// success; on failure prPayload stays null and the receipt lookups below yield null.
				if (isStatusResponse)
				{
					Log.Debug("Converted RepeatedMessageResponse to PaymentResponse.");
					trPayload = (TransactionStatusResponse)response.MessagePayload;
					isSuccess = trPayload.Response.Result == ResultType.Success;
					errorCondition = trPayload.Response.ErrorCondition;
					resultType = trPayload.Response.Result;
					if (trPayload.Response.AdditionalResponse != null)
					{
						// The additional response stays base64-encoded and is what the failure
						// exceptions below carry.
						additionalResponsePayLoad = trPayload.Response.AdditionalResponse;
					}
					if (isSuccess)
					{
						// The payment result is nested inside the status response's repeated
						// message, so from here isSuccess, errorCondition and resultType describe
						// the payment, not the status query.
						prPayload = (PaymentResponse)trPayload.RepeatedMessageResponse.RepeatedResponseMessageBody.MessagePayload;
						isSuccess = prPayload.Response.Result == ResultType.Success;
						errorCondition = prPayload.Response.ErrorCondition;
						resultType = prPayload.Response.Result;
						if (prPayload.Response.AdditionalResponse != null)
						{
								additionalResponsePayLoad = prPayload.Response.AdditionalResponse;
								var additionalResponse = Convert.FromBase64String(additionalResponsePayLoad);
								JsonConvert.DeserializeObject(System.Text.Encoding.UTF8.GetString(additionalResponse));
						}
					}
				}
				else
				{
					// On the direct path the payload is the PaymentResponse itself.
					prPayload = (PaymentResponse)response.MessagePayload;
					isSuccess = prPayload.Response.Result == ResultType.Success;
					errorCondition = prPayload.Response.ErrorCondition;
					resultType = prPayload.Response.Result;
					if (prPayload.Response.AdditionalResponse != null)
					{
							additionalResponsePayLoad = prPayload.Response.AdditionalResponse;
							var additionalResponse = Convert.FromBase64String(additionalResponsePayLoad);
							JsonConvert.DeserializeObject(System.Text.Encoding.UTF8.GetString(additionalResponse));
					}
				}

				// Joins the receipt's date and time; when both keys are missing the result is " ",
				// which the whitespace test below turns into a null PaymentAuthDateTime.
				var paymentAuthDateTime = getValueFromCustomerReceiptKey("txdate", prPayload?.PaymentReceipt) + " " + getValueFromCustomerReceiptKey("txtime", prPayload?.PaymentReceipt);
				// PaymentAuthDateTime is parsed with the kiosk culture and rewritten as
				// yyyyMMddHHmmss, the format VoidPayment parses back. TransactionToken is the
				// terminal's transaction ID, which VoidPayment sends as the original transaction
				// to reverse.
				var result = new PaymentReservationResult()
				{
					TerminalId = getValueFromCustomerReceiptKey("tid", prPayload?.PaymentReceipt),
					SiteId = null,
                    CardIssuer = prPayload?.PaymentResult?.PaymentInstrumentData?.CardData?.PaymentBrand,
					CardEntryMode = getValueFromCustomerReceiptKey("posEntryMode", prPayload?.PaymentReceipt),
					ExpiryDate = prPayload?.PaymentResult?.PaymentInstrumentData?.CardData?.SensitiveCardData?.ExpiryDate,
					MaskedCardNumber = prPayload?.PaymentResult?.PaymentInstrumentData?.CardData?.MaskedPAN,
					PaymentAuthDateTime = string.IsNullOrWhiteSpace(paymentAuthDateTime) ? null : DateTime.Parse(paymentAuthDateTime, new System.Globalization.CultureInfo(_desiredKioskSettings.CultureCode, false)).ToString("yyyyMMddHHmmss"),
					TotalAmount = paymentRequestData.Amount,
					TransactionReference = prPayload?.POIData?.POITransactionID?.TransactionID,
					Aid = getValueFromCustomerReceiptKey("aid", prPayload?.PaymentReceipt),
					Tvr = null,
					Tsi = null,
					ResponseCode = prPayload?.Response?.Result.ToString(),
					TransactionToken = prPayload?.POIData?.POITransactionID?.TransactionID,
					TransactionReceipt = GetReceiptText(prPayload?.PaymentReceipt)
				};

				// Replaces the raw payment brand with the configured mapping.
				result.CardIssuer = _cardIssuerMapper.Transform(result.CardIssuer);

				// resultType and isSuccess come from the same Result, so the first exception
				// argument is always "False" here. A Cancel error condition gets its own exception
				// type; every other failure is reported as not approved.
				if (!isSuccess)
				{
					Log.Error($"Adyen RequestPayment failed! Cause: {errorCondition} ");
					if (errorCondition == ErrorConditionType.Cancel)
					{
						throw new TransactionCanceledException(resultType.Equals(ResultType.Success).ToString(), additionalResponsePayLoad, result);
					}

					throw new TransactionNotApprovedException(resultType.Equals(ResultType.Success).ToString(), additionalResponsePayLoad, result);
				}

				Log.Info("Adyen RequestPayment success. TransactionReference: " + prPayload.POIData.POITransactionID.TransactionID);

				// Only success reaches this point, so the event and the flag VoidPayment checks
				// are never set for a failed reservation.
				SendEvent(TransactionEventFactory.CreatePaymentReservationCompletedEvent());
				_hasReservedPayment = true;

				return result;
			}
			catch (Exception ex)
			{
				// Every failure, including the declined and cancelled exceptions above, is logged
				// and rethrown unchanged.
				Log.Error($"Adyen RequestPayment() failed ", ex);
				throw;
			}
		}

		/// <summary>
		/// Prefers the customer receipt and falls back to the cashier receipt. Only lines
		/// containing "value" are kept, each turned into "name:\tvalue" and joined with newlines.
		/// Null comes back only when there are no receipts at all.
		/// </summary>
		private string GetReceiptText(PaymentReceipt[] receipts)
		{
			if (receipts == null)
			{
				return null;
			}
			var customerReceipt = receipts.Where(r => r.DocumentQualifier.Equals(DocumentQualifierType.CustomerReceipt));
			if (customerReceipt.Any())
			{
				// Lines without "name" come back null, which string.Join writes as an empty line.
				return string.Join("\n", customerReceipt.SelectMany(r => r.OutputContent?.OutputText.Where(t => t.Text.Contains("value")).Select(t => getNameAndValueFromHTTP(t.Text))));
			}
			else
			{
				var merchantReceipt = receipts.Where(r => r.DocumentQualifier.Equals(DocumentQualifierType.CashierReceipt));
				return string.Join("\n", merchantReceipt.SelectMany(r => r.OutputContent?.OutputText.Where(t => t.Text.Contains("value")).Select(t => getNameAndValueFromHTTP(t.Text))));
			}
		}

		/// <summary>
		/// Parses the line as a URL query string, so "name=Total&amp;value=10.00" becomes
		/// "Total:\t10.00"; the check tests for the substrings, not for the keys.
		/// </summary>
		private string getNameAndValueFromHTTP(string outputHTTP)
		{
			if (outputHTTP != null)
			{
				var attribute = System.Web.HttpUtility.ParseQueryString(outputHTTP);
				if (outputHTTP.Contains("name") && outputHTTP.Contains("value"))
				{
					return attribute["name"] + ":\t" + attribute["value"];
				}
				else
				{
					return null;
				}
			}

			return null;
		}

		/// <summary>
		/// Finds the first customer receipt line containing "key=" plus the name and returns its
		/// decoded value parameter; key "tid" matches a line with key=tid.
		/// </summary>
		private string getValueFromCustomerReceiptKey(string keyName, PaymentReceipt[] paymentReceipt)
		{
			// Yields null when no customer receipt exists, so the null branch below returns null.
			var customerReceipt = paymentReceipt?.FirstOrDefault(r => r.DocumentQualifier.Equals(DocumentQualifierType.CustomerReceipt));
			if (customerReceipt != null)
			{
				string output = customerReceipt.OutputContent.OutputText.FirstOrDefault(t => t.Text.Contains("key=" + keyName))?.Text;
				if(output != null)
				return System.Web.HttpUtility.ParseQueryString(output)["value"];
				else
				{
					return null;
				}
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Makes no terminal call and does not check the reservation; it only logs and sends the
		/// confirmation event. With no await, it completes synchronously.
		/// </summary>
		public async Task ConfirmPayment()
		{
			Log.Info($"Adyen Confirming payment of order '{_orderReference}'");

			SendEvent(TransactionEventFactory.CreatePaymentConfirmationCompletedEvent());
		}

		private void ThrowExceptionIfPaymentHasNotBeenReserved(string actionName)
		{
			if (!_hasReservedPayment)
			{
				throw new InvalidOperationException($"Cannot {actionName} transaction when the payment has not yet been reserved");
			}
		}

		/// <summary>
		/// Reverses a payment reserved by this instance. paymentAuthDateTime must be in the
		/// yyyyMMddHHmmss form ReservePayment produces, or ParseExact throws.
		/// </summary>
		public async Task VoidPayment(string transactionToken, string paymentAuthDateTime, decimal amount = 0)
		{
			ThrowExceptionIfPaymentHasNotBeenReserved("void");

			Log.Info($"Adyen refund/cancel payment of transactionToken: '{transactionToken}, paymentAuthDateTime: '{paymentAuthDateTime}'");

			// Incremented before the header is built, so the reversal gets a service ID no earlier
			// request on this instance used.
			_serviceId = (long.Parse(_serviceId) + 1).ToString();
			var saleToPOIRequest = new SaleToPOIRequest()
			{
				MessageHeader = CreateMessageHeader(MessageCategoryType.Reversal),
				MessagePayload = new global::Adyen.Model.Nexo.ReversalRequest()
				{
					OriginalPOITransaction = new OriginalPOITransaction()
					{
						POITransactionID = new TransactionIdentification()
						{
							TimeStamp = DateTime.ParseExact(paymentAuthDateTime, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture),
							TransactionID = transactionToken
						}
					},
					ReversalReason = ReversalReasonType.MerchantCancel
				}
			};

			var message = JsonConvert.SerializeObject(saleToPOIRequest);
			Log.Info($"Adyen SaleToPOIRequest: {message}");

			SaleToPOIResponse response = null;

			var client = new Client(_adyenConfig);

			if (_config.UseEndpointType == EndpointTypeEnum.Cloud)
			{
				var service = new PosPaymentCloudApi(client);
				response = service.TerminalApiCloudSync(saleToPOIRequest);
			}
			else if (_config.UseEndpointType == EndpointTypeEnum.Local)
			{
				var service = new PosPaymentLocalApi(client);
				response = service.TerminalApiLocal(saleToPOIRequest, _encryptionCredentialDetails);
			}

			if (response == null)
			{
				throw new AdyenPaymentHandlerException("SaleToPOIResponse is null");
			}

			message = JsonConvert.SerializeObject(response);
			Log.Info($"Adyen SaleToPOIResponse: {message}");

			// Any result other than Success, including Partial, ends in
			// TransactionNotApprovedException after the logging below.
			var refundRes = (ReversalResponse)response.MessagePayload;
			if (refundRes.Response.Result == ResultType.Success)
			{
				Log.Info($"Adyen refund/cancel payment of transactionToken '{transactionToken}' was successful.");
			}
			else if (refundRes.Response.Result == ResultType.Partial)
			{
				Log.Warn($"Adyen refund/cancel payment of transactionToken '{transactionToken}' was partial successful.");
			}
			else if (refundRes.Response.Result == ResultType.Failure)
			{
				Log.Error($"Adyen refund/cancel payment of transactionToken '{transactionToken}' failed!.");
			}

			if (refundRes.Response.Result != ResultType.Success)
			{
				throw new TransactionNotApprovedException(refundRes.Response.Result.ToString(), "");
			}
		}

		/// <summary>
		/// Reads _serviceId at call time, so callers must update it before building the header.
		/// </summary>
		private MessageHeader CreateMessageHeader(MessageCategoryType messageCategoryType)
		{
			return new MessageHeader()
			{
				MessageClass = MessageClassType.Service,
				MessageCategory = messageCategoryType,
				MessageType = global::Adyen.Model.Nexo.MessageType.Request,
				SaleID = _desiredKioskSettings.KioskId,
				ServiceID = _serviceId,
				POIID = _terminalId
			};
		}

		/// <summary>
		/// Only clears the configuration; the static client config and credentials stay set for
		/// other instances.
		/// </summary>
		public void Dispose()
		{
			_config = null;
		}

		/// <summary>
		/// Logs the event, then sends it; with no connector the event is only logged.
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
	}
}

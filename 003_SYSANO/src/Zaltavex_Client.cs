/*
 * Forwards requests to a ChipDna ClientHelper and reports each outcome through ServiceResponse.
 * Each instance request method takes a parsed inJson, restarts the data receiving timer, passes
 * the request's parameterset to the matching ClientHelper call, and sends the returned Response at
 * once with a status code and a message. Later results arrive through the event handlers wired in
 * the constructor. These forward the EventParameters via SendEventResult, tagged with the
 * identifiers of the request last kept in Original_InPara. That field and the volatile flags are
 * shared by requests and handlers, and ResetTransaction clears them. A static method dispatches
 * admin commands for the server, config files, port scanning and init.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Zaltavex.ChipDna;
using Newtonsoft.Json.Linq;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Timers;
using System.Xml.Serialization;
using CTIICP_EventLog;

namespace SYSANO
{
    //This Class implements all the API functions mainly used by Zaltavex. This Class instantiates the
    //Client API Object
    class Zaltavex_Client
    {
        #region Variables

        /// <summary>
        /// Canned text to be used when requesting the operator to enter an auth code
        /// </summary>
        private const string AuthCodeInput = "\r\nPlease Enter Auth Code (Default=" + AuthCodeDefault + ")";

        /// <summary>
        /// Canned text to be used when requesting whether to continue a voice referral transaction
        /// </summary>
        private const string VoiceReferralContinue = "\r\nVoice Referral Approved ["
                                                     + "True" + "," + "False" +
                                                     "] (Default=" + VoiceReferralDefault + ")";

        /// <summary>
        /// Canned text to be used as the prefix string when displaying errors form voice referral processing
        /// </summary>
        private const string VoiceReferralError = @"ContinueVoiceReferral Errors";

        /// <summary>
        /// Canned text to be used as the prefix string when displaying the telephone number to call when voice referral is required
        /// </summary>
        private const string VoiceReferralTelNumber = "\r\nVoice Referral Telephone Number: ";

        /// <summary>
        /// Indicates whether the last voice referral attempt should be approved or rejected.
        /// Use true to approve and process the voice referral; false to cancel voice referral
        /// and abort the transaction.
        /// </summary>
        private const string VoiceReferralDefault = "True";

        /// <summary>
        /// The default authcode to be supplied when continuing with a voice referral
        /// </summary>
        private const string AuthCodeDefault = "12345";

        /// <summary>
        /// Canned text to be used when requesting whether to continue a deferred authorization transaction
        /// </summary>
        private const string DeferredAuthorizationContinue = "\r\nDeferred Authorization Approved ["
                                                             + "True" + "," + "False" +
                                                             "] (Default=" + DeferredAuthorizationDefault + ")";

        /// <summary>
        /// Canned text to be used as the prefix string when displaying errors form deferred authorization processing
        /// </summary>
        private const string DeferredAuthorizationError = @"ContinueDeferredAuthorization Errors";

        /// <summary>
        /// Indicates whether the last deferred authorization attempt was successful and the transaction should continue
        /// The value passed should be one of the {true, false}.
        /// True = processing continues
        /// False = transaction is terminated
        /// </summary>
        private const string DeferredAuthorizationDefault = "True";

        /// <summary>
        /// voice referral is required flag
        /// </summary>
        private volatile bool voiceReferralRequired;

        /// <summary>
        /// voice referral is done flag
        /// </summary>
        private volatile bool voiceReferralDone;

        /// <summary>
        /// Receipt is saved flag
        /// Receipt is Saved means all the transaction status will be saved for future use.
        /// </summary>
        private readonly bool saveReceipt;

        /// <summary>
        /// deferred authorization is requested flag
        /// </summary>
        private volatile bool deferredAuthorizationRequested;

        /// <summary>
        /// deferred authorization is done flag
        /// </summary>
        private volatile bool deferredAuthorizationDone;

        /// <summary>
        /// transaction is InProgress flag
        /// </summary>
        private volatile bool transactionInProgress;

        /// <summary>
        /// Card details get InProgress flag
        /// </summary>
        private volatile bool getCardDetailsInProgress;

        /// <summary>
        /// verbose log is enabled flag
        /// </summary>
        private bool verboseLogEnabled;

        /// <summary>
        /// default Consolecommand
        /// </summary>
        private readonly StringBuilder consoleCommands;

        /// <summary>
        /// chipDNA Client Library
        /// Dll File: ClientLib.dll
        /// </summary>
        private readonly ClientHelper chipDnaClientLib;

        private inJson DefferedAuthorizationInPara;
        private inJson VoiceReferralInPara;
        /// <summary>
        /// Holds the request whose Type, Command, POSModel and CustomParam every event handler
        /// except the error handler copies into its event result. When it is null, a handler sends
        /// nulls in those places. Only GetCardStatus, PerformVoiceReferral,
        /// PerformDeferredAuthorization, PerformConfirmTransaction, PerformStartTransaction and
        /// PerformGetCardDetails assign it, and ResetTransaction clears it. An event that follows
        /// any other request is therefore tagged with whichever of those requests ran last, or with
        /// nulls.
        /// </summary>
        private inJson Original_InPara;

        #endregion

        #region Constructors

        /// <summary>
        /// Keeps the receipt flag, builds the ClientHelper from the terminal id, address, port and
        /// SSL host, and subscribes one handler to each of its eleven events. The subscriptions are
        /// never removed in this class. Because chipDnaClientLib is readonly and is assigned only
        /// here, each request method uses it without a null check.
        /// </summary>
        public Zaltavex_Client(string terminalId, string address, int port, string sslHost, bool receiptIsSaved)
        {
            // saveReceipt is readonly, so this assignment in the constructor is the only place its
            // value is set.
            saveReceipt = receiptIsSaved;

            chipDnaClientLib = new ClientHelper(terminalId, address, port, sslHost);

            // Hook in callbacks for all the asynchronous events
            chipDnaClientLib.VoiceReferralEvent += ChipDnaClientLibOnVoiceReferral;
            chipDnaClientLib.DeferredAuthorizationEvent += ChipDnaClientLibOnDeferredAuthorization;
            chipDnaClientLib.TransactionFinishedEvent += ChipDnaClientLibOnTransactionFinished;
            chipDnaClientLib.TransactionUpdateEvent += ChipDnaClientLibOnTransactionUpdate;
            chipDnaClientLib.CardNotificationEvent += ChipDnaClientLibOnCardNotification;
            chipDnaClientLib.CardDetailsEvent += ChipDnaClientLibOnCardDetails;
            chipDnaClientLib.TransactionPauseEvent += ChipDnaClientLibOnTransactionPause;
            chipDnaClientLib.PaymentDeviceAvailabilityChangeEvent += ChipDnaClientLibOnPaymentDeviceAvailabilityChangeEvent;
            chipDnaClientLib.TmsUpdateEvent += ChipDnaClientLibOnTmsUpdateEvent;
            // ErrorEvent is the only event here whose handler takes ClientHelperErrorEventArgs
            // instead of EventParameters, and that handler replies through SendErrorEventResult
            // rather than SendEventResult.
            chipDnaClientLib.ErrorEvent += ChipDnaClientLibOnErrorEvent;
            chipDnaClientLib.UpdateTransactionParametersFinishedEvent += ChipDnaClientLibOnUpdateTransactionParametersFinishedEvent;

        }

        //if the operation is synchrnotics, we will not use this method. This method end this object instance.
        public void close()
        {
            // Disposes the helper created in the constructor; this instance holds no other
            // resource, and no request method checks whether close has run before it uses the
            // helper.
            chipDnaClientLib.Dispose();
        }

        #endregion

        /// <summary>
        /// reset transaction status
        /// </summary>
        private void ResetTransaction()
        {
            // Sets all six flags back to false and drops the stored request, so handlers that fire
            // afterwards send null identifiers until a request method stores a new one. It runs at
            // the start of PerformStartTransaction and PerformGetCardDetails and at the end of the
            // transaction finished handler. For example, PerformStartTransaction sets
            // transactionInProgress to true and a voice referral event sets voiceReferralRequired
            // to true; the finished event then sends its result, and this method clears both.
            transactionInProgress = false;
            getCardDetailsInProgress = false;
            voiceReferralRequired = false;
            voiceReferralDone = false;
            deferredAuthorizationRequested = false;
            deferredAuthorizationDone = false;
            Original_InPara = null;
        }

        #region NotSupportFunctions
        /// <summary>
        /// Request TMS Update
        /// </summary>
        /// <param name="inpara">Input parameter</param>
        public void RequestTmsUpdate(inJson inpara)
        {
            // Like every instance request method and every event handler here, this resets the
            // data receiving timer before it calls ClientHelper or ServiceResponse.
            CTISFunctions.ResetDataReceivingTimer();
            Response response = chipDnaClientLib.RequestTmsUpdate(inpara.parameterset);
            // Replies "2002" and names ChipDnaClientLibOnTmsUpdateEvent as the event that will
            // carry the TMS result. This method does not store the request, so that handler tags
            // its result with an earlier stored request or with nulls.
            ServiceResponse.SendResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam,
                "2002", "Command sent, wait for callback event", null, response, "ChipDnaClientLibOnTmsUpdateEvent");
        }

        /// <summary>
        /// Set default idle message
        /// </summary>
        /// <param name="inpara">Input parameter</param>
        public void SetIdleMessage(inJson inpara)
        {
            CTISFunctions.ResetDataReceivingTimer();
            // Passes the parameterset unchanged and replies "2000" with the immediate Response. No
            // event name is passed, unlike the "2002" replies that name the handler to wait for.
            Response response = chipDnaClientLib.SetIdleMessage(inpara.parameterset);
            ServiceResponse.SendResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam,
            "2000", "Operation complete, please check response", null, response);
        }

        /// <summary>
        /// Get version
        /// </summary>
        /// <param name="inpara">Input parameter</param>
        public void GetVersion(inJson inpara)
        {
            CTISFunctions.ResetDataReceivingTimer();
            // GetVersion takes no parameters, so the request's parameterset is not used here.
            Response response = chipDnaClientLib.GetVersion();
            ServiceResponse.SendResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam,
                "2000", "Operation complete, please check response", null, response);
        }

        /// <summary>
        /// Perform link refund transaction
        /// </summary>
        /// <param name="inpara">Input parameter</param>
        public void PerformLinkedRefundTransaction(inJson inpara)
        {
            CTISFunctions.ResetDataReceivingTimer();

            // The linked refund is answered from the immediate Response with "2000" and no event
            // name; the flags and the stored request are not touched.
            Response response = chipDnaClientLib.LinkedRefundTransaction(inpara.parameterset);
            ServiceResponse.SendResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam,
            "2000", "Operation complete, please check response", null, response);
        }

        /// <summary>
        /// Perform release card
        /// </summary>
        /// <param name="inpara">Input parameter</param>
        public void PerformReleaseCard(inJson inpara)
        {
            CTISFunctions.ResetDataReceivingTimer();

            Response response = chipDnaClientLib.ReleaseCard(inpara.parameterset);
            ServiceResponse.SendResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam,
                "2000", "Operation complete, please check response", null, response);
        }


        #endregion

        #region Used Functions

        public void GetStatus(inJson inpara)//GetPaymentStatus
        {
            CTISFunctions.ResetDataReceivingTimer();

            // Passes null instead of the request's parameterset, so no parameters sent with a
            // status request reach the helper.
            Response response = chipDnaClientLib.GetStatus(null);
            ServiceResponse.SendResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam,
                "2000", "Operation complete, please check response", null, response);
        }

        public void GetCardStatus(inJson inpara)
        {
            // Stored before the call so that events raised afterwards are tagged with this
            // request. Unlike PerformStartTransaction, there is no reset, so the transaction flags
            // keep their current values.
            Original_InPara = inpara;

            CTISFunctions.ResetDataReceivingTimer();

            Response response = chipDnaClientLib.GetCardStatus(inpara.parameterset);
            ServiceResponse.SendResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam,
                "2000", "Operation complete, please check response", null, response);
        }

        public void PerformVoiceReferral(inJson inpara)
        {
            Original_InPara = inpara;
            CTISFunctions.ResetDataReceivingTimer();
            // The Response is sent with a null code, message and event name, so its contents are
            // the only outcome the caller gets.
            Response response = chipDnaClientLib.ContinueVoiceReferral(inpara.parameterset);
            ServiceResponse.SendResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam,
                null, null, null, response, null);
            // The flags change after the result is sent and whatever the Response contains:
            // voiceReferralDone becomes true, and voiceReferralRequired, which the voice referral
            // handler set, goes back to false. The next ResetTransaction clears both.
            voiceReferralDone = true;
            voiceReferralRequired = false;
        }

        public void PerformDeferredAuthorization(inJson inpara)
        {
            Original_InPara = inpara;
            CTISFunctions.ResetDataReceivingTimer();

            // Works the same way as PerformVoiceReferral, but for deferred authorization: the
            // parameterset goes to ContinueDeferredAuthorization, and the Response is sent with a
            // null code and message.
            Response response = chipDnaClientLib.ContinueDeferredAuthorization(inpara.parameterset);
            ServiceResponse.SendResult(inpara.Type, inpara.Command, inpara.POSModel,inpara.CustomParam,
                null, null,null, response);
            // deferredAuthorizationRequested was set by the deferred authorization handler. Here
            // it is cleared and deferredAuthorizationDone is set, regardless of what the Response
            // reports.
            deferredAuthorizationDone = true;
            deferredAuthorizationRequested = false;
        }

        private static string ErrorsString(string errorsTitle, string errors)
        {
            // Null arguments become empty strings, so the format below always keeps its fixed
            // frame. For example, ErrorsString("X", null) returns "\r\nErrors: [X]\t", and
            // ErrorsString(null, null) returns "\r\nErrors: []\t".
            if (errorsTitle == null) {
                errorsTitle = "";
            }
            if (errors == null) {
                errors = "";
            }

            StringBuilder result = new StringBuilder();
            result.Append("\r\n");
            // The title goes inside the brackets and the error text follows a tab: title "A" with
            // errors "B" gives "\r\nErrors: [A]\tB", after the line break appended above.
            result.AppendFormat("Errors: [{0}]\t{1}", errorsTitle, errors);
            return result.ToString();
        }

        public void PerformConfirmTransaction(inJson inpara)
        {
            // Stores the request so that later events carry its identifiers, then replies "2000"
            // with "Transaction Complete" based on the immediate Response.
            Original_InPara = inpara;
            CTISFunctions.ResetDataReceivingTimer();

            Response response = chipDnaClientLib.ConfirmTransaction(inpara.parameterset);
            ServiceResponse.SendResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam,
                "2000", "Transaction Complete", null, response);
        }

        public void DoUpdateTransaction(inJson inpara)
        {
            CTISFunctions.ResetDataReceivingTimer();

            // Replies "2002" and names ChipDnaClientLibOnUpdateTransactionParametersFinishedEvent
            // as the event to wait for. This method does not store the request, so that handler
            // tags its result with the last stored request, or with nulls after a reset.
            Response response = chipDnaClientLib.UpdateTransactionParameters(inpara.parameterset);
            ServiceResponse.SendResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam,
                "2002", "Command sent, wait for callback event", null, response,
                "ChipDnaClientLibOnUpdateTransactionParametersFinishedEvent");
        }

        /// <summary>
        /// Terminate transaction
        /// </summary>
        /// <param name="inpara">Input parameter</param>
        public void PerformTerminateTransaction(inJson inpara)
        {
            CTISFunctions.ResetDataReceivingTimer();

            // Terminate, void, transaction information and continue all reply "2000" with the
            // immediate Response. None of them stores the request or touches the flags, so a
            // finished event that follows is tagged with the last stored request and still runs
            // ResetTransaction.
            Response response = chipDnaClientLib.TerminateTransaction(inpara.parameterset);
            ServiceResponse.SendResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam,
                "2000", "Operation complete, please check response", null, response);
        }

        /// <summary>
        /// Void transaction
        /// </summary>
        /// <param name="inpara">Input parameter</param>
        public void PerformVoidTransaction(inJson inpara)
        {
            CTISFunctions.ResetDataReceivingTimer();

            Response response = chipDnaClientLib.VoidTransaction(inpara.parameterset);
            ServiceResponse.SendResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam,
                "2000", "Operation complete, please check response", null, response);
        }

        /// <summary>
        /// Get transaction information
        /// </summary>
        /// <param name="inpara">Input parameter</param>
        public void PerformGetTransactionInformation(inJson inpara)
        {
            CTISFunctions.ResetDataReceivingTimer();

            Response response = chipDnaClientLib.GetTransactionInformation(inpara.parameterset);
            ServiceResponse.SendResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam,
                "2000", "Operation complete, please check response", null, response);
        }

        /// <summary>
        /// Continue a previous transaction
        /// This is supplied for all switch transactions, value switch, gift, and loyalty
        /// It allows the POS system to continue a non EMV, sales, refund or void transaction
        /// from a card that is still inserted into the payment device.
        /// </summary>
        /// <param name="inpara">Input parameter</param>
        public void PerformContinueTransaction(inJson inpara)
        {
            CTISFunctions.ResetDataReceivingTimer();
            // Replies with "Transaction Complete", the same message PerformConfirmTransaction
            // uses, but stores no request.
            Response response = chipDnaClientLib.ContinueTransaction(inpara.parameterset);
            ServiceResponse.SendResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam,
                "2000", "Transaction Complete", null, response);
        }

        /// <summary>
        /// Perform start transaction
        /// </summary>
        /// <param name="inpara"></param>
        public void PerformStartTransaction(inJson inpara)
        {
            // The reset must come before Original_InPara is assigned, because ResetTransaction
            // sets that field to null. In the opposite order, the events of the new transaction
            // would go out without identifiers.
            ResetTransaction();
            // Marks the transaction as active. Only ResetTransaction sets it back to false, which
            // happens when the finished event arrives or when another start or card details
            // request begins.
            transactionInProgress = true;
            Original_InPara = inpara;
            CTISFunctions.ResetDataReceivingTimer();

            // Original_InPara is set before StartTransaction is called, so events raised after the
            // request reaches the helper are tagged with it. The reply is "2002" and the result
            // comes through the event handlers; unlike the other "2002" replies, no handler name
            // is passed.
            Response response = chipDnaClientLib.StartTransaction(inpara.parameterset);
            ServiceResponse.SendResult(Original_InPara.Type, Original_InPara.Command, Original_InPara.POSModel,
                inpara.CustomParam, "2002", "Command sent, wait for callback", null, response);
        }

        /// <summary>
        /// Get card details
        /// </summary>
        /// <param name="inpara">Input parameter</param>
        public void PerformGetCardDetails(inJson inpara)
        {
            // Uses the same order as PerformStartTransaction: reset first, then the flag, then the
            // stored request, since the reset would otherwise erase the request.
            ResetTransaction();
            getCardDetailsInProgress = true;
            Original_InPara = inpara;
            CTISFunctions.ResetDataReceivingTimer();
            // Passes null rather than the request's parameterset to GetCardDetails.
            Response response = chipDnaClientLib.GetCardDetails(null);
            // The reply names ChipDnaClientLibOnCardDetails, the handler that sends the card
            // details and clears getCardDetailsInProgress.
            ServiceResponse.SendResult(Original_InPara.Type, Original_InPara.Command, Original_InPara.POSModel,
                inpara.CustomParam, "2002", "Command sent, wait for callback", null, response,"ChipDnaClientLibOnCardDetails");
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Voice Referral callback
        /// </summary>
        /// <param name="sender"> Sender object</param>
        /// <param name="voiceReferralEventArgs"> Voice Referral event parameter</param>
        private void ChipDnaClientLibOnVoiceReferral(object sender, EventParameters voiceReferralEventArgs)
        {
            CTISFunctions.ResetDataReceivingTimer();
            // Every event handler below except the error handler follows this pattern. With a
            // stored request, its Type, Command, POSModel and CustomParam go out with the event;
            // without one, the same event goes out with nulls in those four places. The last
            // argument is a fixed tag naming the source of the event.
            if (Original_InPara != null)
            {
                ServiceResponse.SendEventResult(Original_InPara.Type, Original_InPara.Command, Original_InPara.POSModel,
                    Original_InPara.CustomParam, null, null, voiceReferralEventArgs, "ChipDnaClientLibOnVoiceReferral");
            }
            else
            {
                ServiceResponse.SendEventResult(null, null, null,
                    null, null, null, voiceReferralEventArgs, "ChipDnaClientLibOnVoiceReferral");
            }

            // Set after the event is sent. It stays true until PerformVoiceReferral or
            // ResetTransaction clears it.
            voiceReferralRequired = true;
        }

        /// <summary>
        /// Deferred Authorization callback
        /// </summary>
        /// <param name="sender"> Sender object</param>
        /// <param name="deferredAuthorizationEventArgs"> Deferred Authorization event parameter</param>
        private void ChipDnaClientLibOnDeferredAuthorization(object sender,
            EventParameters deferredAuthorizationEventArgs)
        {
            CTISFunctions.ResetDataReceivingTimer();
            if (Original_InPara != null)
            {
                // The tag here is "ClientLibOnDeferredAuthorization", without the "ChipDna" prefix
                // that the voice referral tag carries, so anything that matches on tags needs this
                // exact text.
                ServiceResponse.SendEventResult(Original_InPara.Type, Original_InPara.Command, Original_InPara.POSModel,
                    Original_InPara.CustomParam, null, null, deferredAuthorizationEventArgs, "ClientLibOnDeferredAuthorization");
            }
            else
            {
                ServiceResponse.SendEventResult(null, null, null, 
                    null, null, null, deferredAuthorizationEventArgs, "ClientLibOnDeferredAuthorization");
            }
            // Stays true until PerformDeferredAuthorization or ResetTransaction clears it.
            deferredAuthorizationRequested = true;
        }


        /// <summary>
        /// Transaction finished callback
        /// </summary>
        /// <param name="sender"> Sender object</param>
        /// <param name="transactionFinishedEventArgs"> Transaction finished event parameter</param>
        private void ChipDnaClientLibOnTransactionFinished(object sender, EventParameters transactionFinishedEventArgs)
        {
            // Written to the event log as a warning before the timer reset. Only this handler and
            // the device availability handler write to the log.
            WinLog.WriteWarning("Transaction finished event is triggered");
            CTISFunctions.ResetDataReceivingTimer();
            // The result is sent before ResetTransaction. The reset sets Original_InPara to null,
            // so swapping the two steps would send the finished event without the request's
            // identifiers. The tag "ClientLibOnTransactionFinished" also lacks the "ChipDna"
            // prefix.
            if (Original_InPara != null)
            {
                ServiceResponse.SendEventResult(Original_InPara.Type, Original_InPara.Command, Original_InPara.POSModel,
                    Original_InPara.CustomParam, null, null, transactionFinishedEventArgs, "ClientLibOnTransactionFinished");
            }
            else
            {
                ServiceResponse.SendEventResult(null, null, null,
                    null, null, null, transactionFinishedEventArgs, "ClientLibOnTransactionFinished");
            }
            // Clears all flags and the stored request, ending the transaction. Handlers that fire
            // later, such as device availability, send nulls until a request is stored again.
            ResetTransaction();
            
        }

        /// <summary>
        /// Transaction pause callback
        /// </summary>
        /// <param name="sender"> Sender object</param>
        /// <param name="transactionPauseEventArgs"> Transaction pause event parameter</param>
        private void ChipDnaClientLibOnTransactionPause(object sender, EventParameters transactionPauseEventArgs)
        {
            CTISFunctions.ResetDataReceivingTimer();
            // Pause events are only forwarded and no flag changes, so transactionInProgress stays
            // true while the transaction is paused.
            if (Original_InPara != null)
            {
                ServiceResponse.SendEventResult(Original_InPara.Type, Original_InPara.Command, Original_InPara.POSModel,
                    Original_InPara.CustomParam, null, null, transactionPauseEventArgs, "ChipDnaClientLibOnTransactionPause");
            }
            else
            {
                ServiceResponse.SendEventResult(null, null, null, null, null, 
                    null, transactionPauseEventArgs, "ChipDnaClientLibOnTransactionPause");
            }
        }

        /// <summary>
        /// Get transaction update callback
        /// </summary>
        /// <param name="sender"> Sender object</param>
        /// <param name="transactionUpdateEventArgs"> Transaction update event parameter</param>
        private void ChipDnaClientLibOnTransactionUpdate(object sender, EventParameters transactionUpdateEventArgs)
        {
            CTISFunctions.ResetDataReceivingTimer();
            // Forwards each update with a null code and message and makes no change to state.
            if (Original_InPara != null)
            {
                ServiceResponse.SendEventResult(Original_InPara.Type, Original_InPara.Command, Original_InPara.POSModel,
                    Original_InPara.CustomParam, null, null, transactionUpdateEventArgs, "ChipDnaClientLibOnTransactionUpdate");
            }
            else
            {
                ServiceResponse.SendEventResult(null, null, null,
                    null, null, null, transactionUpdateEventArgs, "ChipDnaClientLibOnTransactionUpdate");
            }
        }

        /// <summary>
        /// Card notification callback
        /// </summary>
        /// <param name="sender"> Sender object</param>
        /// <param name="cardNotificationEventArgs"> Card notification event parameter</param>
        private void
            ChipDnaClientLibOnCardNotification(object sender, EventParameters cardNotificationEventArgs)
        {
            CTISFunctions.ResetDataReceivingTimer();
            if (Original_InPara != null)
            {
                // Card notification and card details both send "2000" with the same message text,
                // so a receiver can tell them apart only by the tag in the last argument.
                ServiceResponse.SendEventResult(Original_InPara.Type, Original_InPara.Command, Original_InPara.POSModel,
                    Original_InPara.CustomParam, "2000", "Get CardDetail complate", cardNotificationEventArgs, "ChipDnaClientLibOnCardNotification");
            }
            else
            {
                ServiceResponse.SendEventResult(null, null, null,
                    null, "2000", "Get CardDetail complate", cardNotificationEventArgs, "ChipDnaClientLibOnCardNotification");
            }
        }

        /// <summary>
        /// Card details callback
        /// </summary>
        /// <param name="sender"> Sender object</param>
        /// <param name="cardDetailsEventArgs">Card details event parameter</param>
        private void ChipDnaClientLibOnCardDetails(object sender, EventParameters cardDetailsEventArgs)
        {
            CTISFunctions.ResetDataReceivingTimer();
            if (Original_InPara != null)
            {
                ServiceResponse.SendEventResult(Original_InPara.Type, Original_InPara.Command, Original_InPara.POSModel,
                    Original_InPara.CustomParam, "2000", "Get CardDetail complate", cardDetailsEventArgs, "ChipDnaClientLibOnCardDetails");
            }
            else
            {
                ServiceResponse.SendEventResult(null, null, null,
                    null, "2000", "Get CardDetail complate", cardDetailsEventArgs, "ChipDnaClientLibOnCardDetails");
            }

            // Clears only the card details flag. Original_InPara still holds the card details
            // request, so later events keep its identifiers until the next reset.
            getCardDetailsInProgress = false;
        }

        

        /// <summary>
        /// Get Transaction Parameters Finished Event callback
        /// </summary>
        /// <param name="sender"> Sender object</param>
        /// <param name="updateTransactionUpdateFinishedEvent"> UpdateTransactionParametersFinishedEvent</param>
        private void ChipDnaClientLibOnUpdateTransactionParametersFinishedEvent(object sender,
            EventParameters updateTransactionUpdateFinishedEvent)
        {
            CTISFunctions.ResetDataReceivingTimer();
            // PerformUpdateTransaction's reply names this event, but the identifiers attached here
            // come from the stored request, because DoUpdateTransaction never stores one.
            if (Original_InPara != null)
            {
                ServiceResponse.SendEventResult(Original_InPara.Type, Original_InPara.Command, Original_InPara.POSModel,
                    Original_InPara.CustomParam, null, null, updateTransactionUpdateFinishedEvent, "ChipDnaClientLibOnUpdateTransactionParametersFinishedEvent");
            }
            else
            {
                ServiceResponse.SendEventResult(null, null, null,
                    null, null, null, updateTransactionUpdateFinishedEvent, "ChipDnaClientLibOnUpdateTransactionParametersFinishedEvent");
            }
        }
        

        /// <summary>
        /// Display Status callback
        /// </summary>
        /// <param name="sender"> Sender object</param>
        /// <param name="connectionEventArgs"> Display Status event parameter</param>
        private void ChipDnaClientLibOnPaymentDeviceAvailabilityChangeEvent(object sender,
            EventParameters connectionEventArgs)
        {
            // Logged as a warning on every availability change, whether or not a transaction is
            // active.
            WinLog.WriteWarning("Get PaymentDeviceAvailabilityChangeEvent from ChipDNAServer!");
            CTISFunctions.ResetDataReceivingTimer();
            // Availability changes go out with "2000" in both branches. After a finished event has
            // reset the state, they carry null identifiers.
            if (Original_InPara != null)
            {
                ServiceResponse.SendEventResult(Original_InPara.Type, Original_InPara.Command, Original_InPara.POSModel,
                    Original_InPara.CustomParam, "2000", "Get Payment Device Availability changed event", connectionEventArgs, "ChipDnaClientLibOnPaymentDeviceAvailabilityChangeEvent");
            }
            else
            {
                ServiceResponse.SendEventResult(null, null, null,
                    null, "2000", "Get Payment Device Availability changed event", connectionEventArgs, "ChipDnaClientLibOnPaymentDeviceAvailabilityChangeEvent");
            }
        }

        /// <summary>
        /// TMS update callback
        /// </summary>
        /// <param name="sender"> Sender object</param>
        /// <param name="tmsUpdateEventParameters"> TMS update event parameter</param>
        private void ChipDnaClientLibOnTmsUpdateEvent(object sender, EventParameters tmsUpdateEventParameters)
        {
            CTISFunctions.ResetDataReceivingTimer();
            if (Original_InPara != null)
            {
                // The TMS result is tagged with the stored request, because RequestTmsUpdate does
                // not store its own.
                ServiceResponse.SendEventResult(Original_InPara.Type, Original_InPara.Command, Original_InPara.POSModel,
                    Original_InPara.CustomParam, "2000", "Get TMS Update Result", tmsUpdateEventParameters, "ChipDnaClientLibOnTmsUpdateEvent");
            }
            else
            {
                ServiceResponse.SendEventResult(null, null, null,
                    null, "2000", "Get TMS Update Result", tmsUpdateEventParameters, "ChipDnaClientLibOnTmsUpdateEvent");
            }
        }

        /// <summary>
        /// Error event callback
        /// </summary>
        /// <param name="sender"> Sender object</param>
        /// <param name="errorEventArgs"> Error event parameter</param>
        private void
            ChipDnaClientLibOnErrorEvent(object sender, ClientHelperErrorEventArgs errorEventArgs)
        {
            CTISFunctions.ResetDataReceivingTimer();
            // Unlike the other handlers, this one never reads Original_InPara: the identifiers and
            // code are always null, the message is fixed, and the details travel in
            // errorEventArgs.
            ServiceResponse.SendErrorEventResult(null, null, null,
                null, null, "Get Client Error Event", errorEventArgs, "ChipDnaClientLibOnErrorEvent");
        }

        #endregion

        private string FormatCardHashCollection(List<CardHash> cardHashes)
        {
            // Joins the string form of each hash with no separator, so two hashes appear back to
            // back. An empty list gives "", and a null list makes the ForEach call throw
            // NullReferenceException.
            StringBuilder stringBuilder = new StringBuilder();
            cardHashes.ForEach(delegate(CardHash hash) { stringBuilder.Append(hash); });
            return stringBuilder.ToString();
        }
        #region Admin Functions

        /// <summary>
        /// Static, so the admin dispatcher and the handlers of every instance share one event log
        /// writer, created when the type is initialized.
        /// </summary>
        private static WindowsEventLog WinLog = new WindowsEventLog();

        /// <summary>
        /// Dispatches an admin request on its Command using exact, case-sensitive string matching,
        /// and each branch sends its own result code. Any command not matched, including a null
        /// one, reaches the default case. It is static and uses no instance state, so it needs no
        /// client object.
        /// </summary>
        public static void ZaltaVex_AdminMapping(inJson inPar)
        {
            string command = inPar.Command;
            string Type = inPar.Type;
            string Model = inPar.POSModel;
            string FileName = inPar.FileName;

            // The command is logged on entry, before any check.
            WinLog.WriteInfo("Enter Zaltavex Admin Mapping, command: " + command);

            switch (command)
            {
                case "StartServer":
                    // ServerInOperation keeps a start and a stop from overlapping: while it is
                    // true, both commands only reply "2002" with a wait message. Nothing in this
                    // class sets it back to false.
                    if (CTISFunctions.ServerInOperation)
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel,
                            inPar.CustomParam, "2002", "Previous server operation has not finish yet, please wait!");
                        break;
                    }
                    else
                    {
                        // The flag is raised before runserver, so another StartServer or
                        // StopServer handled after this point is refused.
                        CTISFunctions.ServerInOperation = true;
                        Zaltavex_Server.runserver(true);

                        // StartServer and StopServer attach the same timer_process handler but set
                        // different ServerProcess values and use different timer fields.
                        CTISFunctions.ServerProcess = "StartServer";
                        // System.Timers.Timer takes milliseconds, so 5 * 1000 is a five-second
                        // interval. With AutoReset true, Elapsed fires every five seconds until
                        // the timer is stopped, not just once. No SendResult is called on this
                        // path.
                        CTISFunctions.Starttm = new System.Timers.Timer(5 * 1000);
                        CTISFunctions.Starttm.AutoReset = true;
                        CTISFunctions.Starttm.Elapsed += new ElapsedEventHandler(CTISFunctions.timer_process);
                        CTISFunctions.Starttm.Start();
                    }
                    break;
                case "StopServer":
                    if (CTISFunctions.ServerInOperation)
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel,
                            inPar.CustomParam, "2002", "Previous server operation has not finish yet, please wait!");
                        break;
                    }
                    else
                    {
                        CTISFunctions.ServerInOperation = true;
                        // Works the same way as StartServer but calls killserver and uses the
                        // stoptm field; each accepted request creates and assigns a new Timer.
                        Zaltavex_Server.killserver(true);

                        CTISFunctions.ServerProcess = "StopServer";
                        CTISFunctions.stoptm = new System.Timers.Timer(5 * 1000);
                        CTISFunctions.stoptm.AutoReset = true;
                        CTISFunctions.stoptm.Elapsed += new ElapsedEventHandler(CTISFunctions.timer_process);
                        CTISFunctions.stoptm.Start();
                    }
                    break;
                case "DetectServer":
                    // DetectServer is not guarded by ServerInOperation, so it answers "4002" or
                    // "4003" from isserverrun even while a start or stop is pending.
                    if (Zaltavex_Server.isserverrun(true))
                    {
                        ServiceResponse.SendResult(Type, command, Model,
                            inPar.CustomParam, "4002", "Server is running");
                    }
                    else
                    {
                        ServiceResponse.SendResult(Type, command, Model, inPar.CustomParam, "4003",
                            "Server is not running");
                    }
                    break;
                case "GetConfig":
                    // File names must match exactly, so a differently cased name or a path goes to
                    // the default case. chipdna.config.xml is read through Zaltavex_Server and
                    // config.xml through CTISFunctions.
                    switch (inPar.FileName)
                    {
                        case "chipdna.config.xml":
                            Zaltavex_Server.GetServerConfig(inPar);
                            break;
                        case "config.xml":
                            CTISFunctions.GetServiceConfig(inPar);
                            break;
                        default:
                            // If FileName is null, the concatenation treats it as empty, giving
                            // "File  is not supported now" with two spaces.
                            WinLog.WriteWarning("File " + inPar.FileName + " is not supported now");
                            ServiceResponse.SendResult(Type, command, Model,
                                inPar.CustomParam, "5002", "File " + inPar.FileName + " is not supported now");
                            break;
                    }
                    break;
                case "SetConfig":
                    switch (inPar.FileName)
                    {
                        case "chipdna.config.xml":
                            // Writing chipdna.config.xml goes through CTISFunctions, while reading
                            // it goes through Zaltavex_Server.
                            CTISFunctions.SetServerConfig(inPar);
                            break;
                        case "config.xml":
                            CTISFunctions.SetServiceConfig(inPar);
                            break;
                        default:
                            WinLog.WriteWarning("File " + inPar.FileName + " is not supported now");
                            ServiceResponse.SendResult(Type, command, Model,
                                inPar.CustomParam, "5002", "File " + inPar.FileName + " is not supported now");
                            break;
                    }
                    break;
                case "PortScan":
                    // Comparing after ToLower accepts any casing, such as "Serial" or "SERIAL".
                    // Any other protocol is refused with "3001" before the server state is
                    // checked.
                    if (!Zaltavex_Server.GetServerConfigNodeValue("Protocol").ToLower().Equals("serial"))
                    {
                        ServiceResponse.SendResult(Type, command, Model,
                            inPar.CustomParam, "3001", "PaymentDevice Protocol is not Serial, Cannot do COM Port Scan!");
                        break;
                    }
                    {
                        // Scanning runs only while the server is stopped; if it is running, the
                        // reply is "3001" asking to stop it first. Every path in this block ends
                        // with break, as C# requires before the next case label, so control never
                        // reaches Init.
                        if (!Zaltavex_Server.isserverrun(true))
                        {
                            ProcessPort portScanner = new ProcessPort();
                            int port_conn = -1;

                            // Compatible with Miura M010, iPP350
                            if (inPar.POSModel.Equals("Miura-M010"))
                            {
                                // Only the exact model string "Miura-M010" selects this scan.
                                // Every other model value goes to doiPP350Scan, and both receive
                                // the same server config file.
                                port_conn = portScanner.doMiuraM010Scan(CTISFunctions.ServerConfigFile);
                            }
                            else
                            {
                                port_conn = portScanner.doiPP350Scan(CTISFunctions.ServerConfigFile);
                            }
                            // Only the sign of the scan result is used: any negative value replies
                            // "3001", and zero or above replies "3000". The value itself is not
                            // sent.
                            if (port_conn < 0)
                            {
                                ServiceResponse.SendResult(Type, command, Model,
                                    inPar.CustomParam, "3001", "Scanning port failed");
                                break;
                            }
                            else
                            {
                                ServiceResponse.SendResult(Type, command, Model,
                                    inPar.CustomParam, "3000", "Scan port succeed");
                                break;
                            }
                        }
                        else
                        {
                            ServiceResponse.SendResult(Type, command, Model,
                                inPar.CustomParam, "3001", "Please stop ChipDNA Server first!");
                            break;
                        }
                    }
                case "Init":
                    // Reports "6000" or "6001" only from the boolean result of
                    // Zaltavex_ClientInit.
                    if (CTISFunctions.Zaltavex_ClientInit())
                    {
                        ServiceResponse.SendResult(Type, command, Model,
                            inPar.CustomParam, "6000", "Init executed");
                        break;
                    }
                    else
                    {
                        ServiceResponse.SendResult(Type, command, Model,
                            inPar.CustomParam, "6001", "Init failed");
                        break;
                    }
                // Any command not listed above gets "-0001". Apart from the entry log line,
                // nothing is logged for it.
                default:
                    ServiceResponse.SendResult(Type, command, Model,
                        inPar.CustomParam, "-0001", "Unrecognized Admin Command!");
                    break;

            }

        }



        #endregion
    }
}

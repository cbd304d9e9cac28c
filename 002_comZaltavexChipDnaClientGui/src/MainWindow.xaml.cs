/*
 * Runs the payment window, which drives card sales and refunds through a ClientHelper and reacts
 * to the events that client raises. The sale and refund buttons build a parameter set from the
 * bound Transaction and start a transaction. Update, pause, voice-referral, error and finished
 * events may arrive off the UI thread, so the helpers that touch controls marshal through the
 * Dispatcher before changing the progress list, the status log or the receipt control. A finished
 * approved result is committed, or voided if the signature is rejected. Ending a transaction
 * through TransactionInProgress(false) stops the timeout timer and binds a fresh Transaction. The
 * client is created after the first render, rebuilt after settings that require it, and disposed
 * when the window closes.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ChipDnaClient.DataObjects;
using com.Zaltavex.ChipDnaClientGui.DataObjects;
using System.Diagnostics.CodeAnalysis;
using Zaltavex.ChipDna;
using ChipDnaGuiClient = com.Zaltavex.ChipDnaClientGui.DataObjects;
using MahApps.Metro.Controls;
using System.Windows.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Windows.Threading;
using System.Collections.Generic;

namespace com.Zaltavex.ChipDnaClientGui
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Owns the status log entries; the StatusWindow is handed the same LogEntries collection,
        /// so entries added later show up in an open window.
        /// </summary>
        private readonly StatusLogHandler _statusHandler;
        /// <summary>
        /// Non-null only while the status window is open; the menu handler and StatusWindow_Closed
        /// keep this field and the menu check state in step.
        /// </summary>
        private StatusWindow _statusWindow;

        private Transaction _currentTransaction;
        /// <summary>
        /// Moves the PropertyChanged subscription to the new value, so only the bound transaction
        /// forwards amount and reference edits to the server.
        /// </summary>
        public Transaction CurrentTransaction
        {
            get { return _currentTransaction; }
            set
            {
                // Assigning the same instance again is skipped, so the handler is never attached
                // twice to one object.
                if (!ReferenceEquals(_currentTransaction, value))
                {
                    if (_currentTransaction != null)
                    {
                        _currentTransaction.PropertyChanged -= CurrentTransactionOnPropertyChanged;
                    }

                    _currentTransaction = value;

                    if (_currentTransaction != null)
                    {
                        _currentTransaction.PropertyChanged += CurrentTransactionOnPropertyChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Its TransactionReference is cleared at the start of every sale or refund.
        /// </summary>
        public LastApprovedTransaction LastApprovedTransaction { get; set; }
        /// <summary>
        /// Captured from CurrentTransaction when a finished event carries receipt data, because
        /// CurrentTransaction is replaced as soon as the transaction ends; commit and void receipts
        /// print against this captured object.
        /// </summary>
        Transaction lastAuthedTransaction = null;

        /// <summary>
        /// Null until initializeChipDnaClient succeeds and again after DisposeChipDnaClient; most
        /// server calls in this class dereference it directly.
        /// </summary>
        private ClientHelper _chipDnaClientLib;
        private readonly DispatcherTimer _chipDnaTimeoutTimer;

        /// <summary>
        /// Pushes live edits of the amount or reference to the server, but only while a transaction
        /// is running and CanUpdate still holds; the TransactionUpdate handler clears CanUpdate
        /// once the server reports the transaction started or paused.
        /// </summary>
        private void CurrentTransactionOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Edits made while idle or after updates were locked only change the local object.
            if (!CurrentTransaction.InProgress || !CurrentTransaction.CanUpdate)
            {
                return;
            }

            var updateTranParams = new ParameterSet();

            if (e.PropertyName.Equals("Amount"))
            {
                // The amount goes to the server with its decimal point removed, so "12.50" is sent
                // as "1250".
                updateTranParams.Add("AMOUNT", CurrentTransaction.Amount.Replace(".", string.Empty));
            }
            if (e.PropertyName.Equals("Reference"))
            {
                updateTranParams.Add("REFERENCE", CurrentTransaction.GetReference());
            }

            // A change to either field sends both current values together, so the server always
            // receives a matching amount and reference.
            if (e.PropertyName.Equals("Amount") || e.PropertyName.Equals("Reference"))
            {
                var updateResult = new ParameterSet();
                updateResult.Add("AMOUNT", CurrentTransaction.Amount.Replace(".", string.Empty));
                updateResult.Add("REFERENCE", CurrentTransaction.GetReference());

                // Errors from the update are only written to the status log; the user sees no
                // dialog.
                var updateChipDnaResponse = _chipDnaClientLib.UpdateTransactionParameters(updateResult);
                string errors;
                if (updateChipDnaResponse.GetValue("ERRORS", out errors))
                {
                    UpdateStatusLogDisplayErrors("UpdateTransaction Errors ->", errors);
                }
            }
        }

        /// <summary>
        /// Binds a fresh transaction with the configured default amount and refund setting and DCC
        /// switched off; replacing DataContext makes every bound field show the new values.
        /// </summary>
        private void NewTransaction()
        {
            var transaction = new Transaction
            {
                AmountCurrent = ConfigurationHelper.Instance.DefaultAmount,
                RefundsEnabled = ConfigurationHelper.Instance.RefundEnabled,
                DccTransaction = false,
            };
            this.CurrentTransaction = transaction;
            this.DataContext = CurrentTransaction;
        }

        /// <summary>
        /// Limits the batch reference to 50 characters, so a 60-character value is cut to its first
        /// 50; the only caller passes a non-empty string.
        /// </summary>
        private string ValidateBatchReference(string batchReference)
        {
            if (batchReference.Length > 50)
            {
                return batchReference.Substring(0, 50);
            }

            return batchReference;
        }

        /// <summary>
        /// Starts a sale or refund on the payment device. Earlier error text, receipts and progress
        /// are cleared first. The transaction is marked in progress, which starts the timeout
        /// timer, only when the start call neither threw a ClientException nor returned ERRORS.
        /// </summary>
        private void PerformPaymentDeviceAidedTransaction(string transactionType)
        {
            SetErrorMessage(string.Empty);
            LastApprovedTransaction.TransactionReference = string.Empty;
            receiptControl.ClearReceiptData();
            ResetProgress();
            bool exceptionFlag = false;
            // Cleared so a receipt from the previous transaction cannot be attached to this one's
            // commit or void.
            lastAuthedTransaction = null;
            Response response = null;

            try
            {
                ParameterSet transactionParameters = new ParameterSet();
                // Sent as digits only, for example "5.00" becomes "500".
                transactionParameters.Add("AMOUNT", CurrentTransaction.Amount.Replace(".", string.Empty));
                transactionParameters.Add("REFERENCE", CurrentTransaction.GetReference());
                transactionParameters.Add("TRANSACTION_TYPE", transactionType);
                // bool.ToString yields "True" or "False".
                transactionParameters.Add("DCC", CurrentTransaction.DccTransaction.ToString());
                // BATCH_REFERENCE is added only when an integrator email address is configured,
                // and it is truncated to 50 characters.
                if (!String.IsNullOrEmpty(ConfigurationHelper.Instance.IntergatorEmailAddress))
                {
                    transactionParameters.Add("BATCH_REFERENCE", ValidateBatchReference(ConfigurationHelper.Instance.IntergatorEmailAddress));
                }

                response = _chipDnaClientLib.StartTransaction(transactionParameters);
            }
            catch (ClientException ex)
            {
                UpdateStatusLog(string.Format("Error: Begin {0} Transaction Errors: {1}", transactionType.ToString(), ex.Message));
                ShowErrorMessageBox(ex.Message);
                exceptionFlag = true;
            }

            string errors;
            // The response is still null when the start call threw, so the error was already
            // reported and this block is skipped.
            if (response != null && response.GetValue("ERRORS", out errors))
            {
                UpdateStatusLogDisplayErrors(string.Format("Begin {0} Transaction Errors:", transactionType), errors);
                ShowErrorMessageBox(errors);
                exceptionFlag = true;
            }

            // Passing false when nothing is in progress leaves the timer stopped and keeps the
            // current transaction.
            TransactionInProgress(!exceptionFlag);
        }

        /// <summary>
        /// Confirms an approved transaction by sending back the parameters of the finished event.
        /// Merchant receipt data in the reply is printed against lastAuthedTransaction (not the
        /// cardholder copy), and errors are only logged.
        /// </summary>
        Response PerformCommitTransaction(ParameterSet parameters)
        {
            Response response = _chipDnaClientLib.ConfirmTransaction(parameters);
            UpdateStatusLog("Committing Transaction:", parameters.ToList());

            if (response != null)
            {
                string receiptData;
                if (response.GetValue("RECEIPT_DATA", out receiptData))
                {
                    PrintReceiptData(ReceiptData.GetReceiptDataFromXml(receiptData), lastAuthedTransaction, false);
                }

                string errors;
                if (response.GetValue("ERRORS", out errors))
                {
                    UpdateStatusLogDisplayErrors(string.Format("Commit Transaction Errors ->"), errors);
                }
            }

            return response;
        }

        /// <summary>
        /// Voids an approved transaction whose signature was rejected, with the same receipt and
        /// error handling as the commit; here the log entry is written before the server call.
        /// </summary>
        Response PerformVoidTransaction(ParameterSet parameters)
        {
            UpdateStatusLog("Voiding Transaction:", parameters.ToList());
            Response response = _chipDnaClientLib.VoidTransaction(parameters);
          
            if (response != null)
            {
                string receiptData;
                if (response.GetValue("RECEIPT_DATA", out receiptData))
                {
                    PrintReceiptData(ReceiptData.GetReceiptDataFromXml(receiptData), lastAuthedTransaction, false);
                }

                string errors;
                if (response.GetValue("ERRORS", out errors))
                {
                    UpdateStatusLogDisplayErrors("Void Transaction Errors ->", errors);
                }
            }

            return response;
        }

        /// <summary>
        /// ChipDnaTimeout is read as whole seconds; TimeSpan normalises larger values, so 90 gives
        /// 1 minute 30 seconds.
        /// </summary>
        private TimeSpan GetTimerInterval()
        {
            return new TimeSpan(0, 0, ConfigurationHelper.Instance.ChipDnaTimeout);
        }

        /// <summary>
        /// Every client event handler except card details calls this first. Setting Interval on a
        /// running DispatcherTimer reschedules its next tick from now, so the timeout measures
        /// silence since the last server event rather than total transaction time.
        /// </summary>
        private void UpdateTimer()
        {
            _chipDnaTimeoutTimer.Interval = GetTimerInterval();
        }

        /// <summary>
        /// Progress must be set before TransactionInProgress(false), because SetProgress ignores
        /// calls once the transaction is no longer in progress and the end also swaps in a new
        /// transaction.
        /// </summary>
        private void ChipDnaTimeoutTimerOnTick(object sender, EventArgs e)
        {
            SetProgress(ProgressState.Error, "Transaction timeout");
            TransactionInProgress(false);
            UpdateStatusLog("Transaction timeout has occurred, ChipDNA server did not respond in a timely manner.");
        }

        /// <summary>
        /// InitializeComponent runs first so named controls exist. The timer and the status handler
        /// are created before anything can start a transaction. The client itself is not created
        /// here; that waits for ContentRendered.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            _chipDnaTimeoutTimer = new DispatcherTimer();
            _chipDnaTimeoutTimer.Interval = GetTimerInterval();
            _chipDnaTimeoutTimer.Tick += ChipDnaTimeoutTimerOnTick;
            _statusHandler = new StatusLogHandler();
            LastApprovedTransaction = new LastApprovedTransaction();
            NewTransaction();
        }

        /// <summary>
        /// Releasing the client on close detaches the event handlers and disposes the connection.
        /// </summary>
        private void MetroWindowClosed(object sender, EventArgs e)
        {
            DisposeChipDnaClient();
        }
        
        /// <summary>
        /// Receipt control events are only logged, so the status log records what the receipt
        /// control reports.
        /// </summary>
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if(FileLoader.Instance.CustomLogoImage != null)
                imageCustomLogo.Source = FileLoader.Instance.CustomLogoImage;

            receiptControl.ReceiptEvent += ReceiptControlReceiptEvent;
        }

        /// <summary>
        /// ReloadClient returns false only when configuration failed to load; if the terminal ID is
        /// also empty, the user is sent straight to the settings dialog after a notice.
        /// </summary>
        private void MetroWindow_ContentRendered(object sender, EventArgs e)
        {
            if(!ReloadClient() && String.IsNullOrEmpty(ConfigurationHelper.Instance.TerminalId))
            {
                new MessageBoxWindow(this, "Settings Required", Properties.Resources.SettingsTerminalIdRequired, MessageBoxButton.OK).ShowDialog();
                ChangeSettings();
            }
        }

        private void saleButton_Click(object sender, RoutedEventArgs e)
        {
            PerformPaymentDeviceAidedTransaction("sale");
         }

        private void refundButton_Click(object sender, RoutedEventArgs e)
        {
            PerformPaymentDeviceAidedTransaction("refund");
        }

        private void menuTerminateTransaction_Click(object sender, RoutedEventArgs e)
        {            
            TerminateTransaction();            
        }

        /// <summary>
        /// The menu item's check state after the click decides whether a new status window is
        /// opened on the shared log or the open one is closed.
        /// </summary>
        private void menuShowStatus_Click(object sender, RoutedEventArgs e)
        {
            if (menuShowStatus.IsChecked)
            {
                _statusWindow = new StatusWindow(this, _statusHandler.LogEntries);
                _statusWindow.Closed += StatusWindow_Closed;
                _statusWindow.Visibility = Visibility.Visible;
            }
            else
            {
                if (_statusWindow != null)
                {
                    _statusWindow.Close();
                    _statusWindow = null;
                }
            }
        }

        private void menuSettings_Click(object sender, RoutedEventArgs e)
        {
            ChangeSettings();
        }

        private void menuExit_Click(object sender, RoutedEventArgs e)
        {
            App.Current.Shutdown();
        }

        /// <summary>
        /// Runs however the status window is closed, so the menu is unchecked and the next check
        /// opens a new window.
        /// </summary>
        private void StatusWindow_Closed(object sender, EventArgs e)
        {
            _statusWindow.Closed -= StatusWindow_Closed;
            _statusWindow = null;

            menuShowStatus.IsChecked = false;
        }

        private void ReceiptControlReceiptEvent(object sender, ReceiptEventArgs e)
        {
            UpdateStatusLog(string.Format("Receipt: {0}", e.Message));
        }

        /// <summary>
        /// Any client error resets the timeout, shows the exception message chain in the label, the
        /// status log and the progress list, and ends the transaction. The progress is set before
        /// the end because SetProgress does nothing once the transaction is no longer in progress.
        /// </summary>
        private void ChipDnaClientLibErrorEvent(object sender, ClientHelperErrorEventArgs e) {
            UpdateTimer();
            var errorMessage = "";
            if (e.RaisedException != null)
            {
                errorMessage = GetMessageFromException(e.RaisedException);
            }
            else
            {
                errorMessage = "ChipDNA - Unknown Error.";
            }
            if (!string.IsNullOrEmpty(errorMessage))
            {
                SetErrorMessage(errorMessage);
                SetProgress(ProgressState.Error, errorMessage);
                TransactionInProgress(false);
            }
        }

        /// <summary>
        /// Joins the exception message with each inner message using " + ", stopping at the first
        /// inner exception whose message is empty. An exception "A" wrapping "B" wrapping "C" gives
        /// "A + B + C". With verboseLogEnabled the full exception text follows on a new line.
        /// </summary>
        private static string GetMessageFromException(Exception exception, bool verboseLogEnabled = false)
        {
            if (exception == null)
            {
                return string.Empty;
            }

            var stringBuilder = new StringBuilder();
            stringBuilder.Append(exception.Message);

            var innerException = exception.InnerException;
            while (innerException != null && !string.IsNullOrEmpty(innerException.Message))
            {
                stringBuilder.AppendFormat(" + {0}", innerException.Message);
                innerException = innerException.InnerException;
            }

            return verboseLogEnabled
                ? string.Format("{0}:\r\n{1}", stringBuilder, exception)
                : stringBuilder.ToString();
        }

        /// <summary>
        /// Handles the server's final result. With no TRANSACTION_RESULT, the outcome is
        /// Terminated. Approved and partially approved results are committed, or voided when a
        /// required signature is rejected; anything else is Declined. The progress is set before
        /// the end on every path, because ending replaces CurrentTransaction and SetProgress
        /// ignores calls when nothing is in progress.
        /// </summary>
        private void ChipDnaClientLibOnTransactionFinished(object sender, EventParameters transactionFinishedEventArgs) {
            UpdateTimer();
            List<Parameter> resultParameters = transactionFinishedEventArgs.ToList();
            UpdateStatusLog("Transaction Finished Event:", resultParameters);
            var resultState = ProgressState.None;
            var additionalText = string.Empty;
            

            // Keys are matched case-insensitively by GetParameter.
            var transactionResult = GetParameter(resultParameters, "TRANSACTION_RESULT");
            if (transactionResult != null)
            {
                var receiptData = GetParameter(resultParameters, "RECEIPT_DATA");
                ReceiptData receiptDataObj = null;
                if (receiptData != null)
                {
                     receiptDataObj = ReceiptData.GetReceiptDataFromXml(receiptData.Value);
                }

                if (receiptDataObj != null)
                {
                    //automated print of customer receipt
                    lastAuthedTransaction = CurrentTransaction;
                    // This prints the cardholder copy straight away, whatever the result turns out
                    // to be; the merchant copy comes from the commit or void reply.
                    PrintReceiptData(receiptDataObj, lastAuthedTransaction, true);
                }

                // Both outcomes are compared ignoring case, so "APPROVED" and "Partially_Approved"
                // also count as approved.
                if (string.Equals("approved", transactionResult.Value, StringComparison.InvariantCultureIgnoreCase) ||
                    string.Equals("partially_approved", transactionResult.Value, StringComparison.InvariantCultureIgnoreCase))
                {
                    resultState = ProgressState.Approved;
                    var signatureRequired = GetParameter(resultParameters, "SIGNATURE_VERIFICATION_REQUIRED");

                    var isSignatureRequired = false;
                    if (signatureRequired != null)
                    {
                        bool result;
                        // Only text that bool.TryParse accepts as true counts, such as "true" or
                        // "True"; "yes", "1" or an empty value mean no signature check.
                        isSignatureRequired = !String.IsNullOrEmpty(signatureRequired.Value) && Boolean.TryParse(signatureRequired.Value, out result) && result ;
                    }

                    // All parameters of the finished event, receipt data included, are echoed back
                    // as the commit or void request.
                    var resultTransactionParams = new ParameterSet();
                    resultParameters.ForEach(item => resultTransactionParams.Add(item.Key, item.Value));

                    if (isSignatureRequired)
                    {
                        UpdateStatusLog("Signature Required");

                        // Shows a modal Yes/No dialog on the UI thread and blocks this handler
                        // until the operator answers.
                        bool isSignatureVerified = VerifySignature();

                        if (isSignatureVerified)
                        {
                            // The transaction is ended before the commit, so the commit receipt
                            // relies on lastAuthedTransaction captured above rather than on
                            // CurrentTransaction.
                            SetProgress(resultState, additionalText);
                            TransactionInProgress(false);
                            PerformCommitTransaction(resultTransactionParams);
                        }
                        else
                        {
                            // A rejected signature is shown as declined, and the already approved
                            // transaction is voided on the server.
                            resultState = ProgressState.Declined;
                            SetProgress(resultState, additionalText);
                            TransactionInProgress(false);
                            PerformVoidTransaction(resultTransactionParams);
                        }

                    }
                    else
                    {
                        // Without a signature step, the commit runs while the transaction is still
                        // in progress, and Approved is shown by the SetProgress call after this
                        // block.
                        PerformCommitTransaction(resultTransactionParams);
                    }
                }
                else
                {
                    resultState = ProgressState.Declined;
                    SetProgress(resultState, additionalText);
                    TransactionInProgress(false);
                }
            }
            else
            {
                resultState = ProgressState.Terminated;
            }

            SetProgress(resultState, additionalText);

            TransactionInProgress(false);            
        }

        /// <summary>
        /// Works out who performs a voice referral and hands over to PerformVoiceReferral. The
        /// source defaults to Pos when the parameter is missing.
        /// </summary>
        private void ChipDnaClientLibOnVoiceReferral(object sender, EventParameters voiceReferralEventArgs)
        {
            UpdateTimer();
            List<Parameter> parameters = voiceReferralEventArgs.ToList();

            VoiceReferralProcessSource processSource = VoiceReferralProcessSource.Pos;
            var processSourceParam = GetParameter(parameters, "VOICE_REFERRAL_VERIFICATION_SOURCE");
            if (processSourceParam != null)
            {
                try
                {
                    // Enum.Parse is case-sensitive and also accepts numeric text; a name it does
                    // not know throws ArgumentException, which is logged and leaves the source at
                    // Pos.
                    processSource =
                        (VoiceReferralProcessSource)Enum.Parse(typeof(VoiceReferralProcessSource),
                                                               processSourceParam.Value);
                }
                catch (ArgumentException ex)
                {	
                      UpdateStatusLog(string.Format("Error parsing Voice Referral Source. {0}", ex.Message));
                }
            }

            var telephoneNumber = GetParameter(parameters, "VOICE_REFERRAL_TELEPHONE_NUMBER");
            UpdateStatusLog("Voice Referral Event:", parameters);

            // A missing telephone number is passed as an empty string.
            PerformVoiceReferral(telephoneNumber != null ? telephoneNumber.Value : String.Empty, processSource);
        }

        /// <summary>
        /// Shows each server progress update. The UPDATE value, or "(Unknown)" when it is absent,
        /// becomes the secondary progress text.
        /// </summary>
        private void ChipDnaClientLibOnTransactionUpdate(object sender, EventParameters transactionUpdateEventArgs)
        {
            UpdateTimer();
            List<Parameter> parameters = transactionUpdateEventArgs.ToList();
            UpdateStatusLog("Transaction Update:", parameters);

            var updateState = "(Unknown)";
            var updateValue = GetParameter(parameters, "UPDATE");
            if (updateValue != null)
            {
                updateState = updateValue.Value;
                // Once the server reports TransactionStarted or TransactionPaused (in any letter
                // case), local amount and reference edits stop being sent with
                // UpdateTransactionParameters.
                if (string.Compare(updateValue.Value, "TransactionStarted", StringComparison.InvariantCultureIgnoreCase) == 0 ||
                    string.Compare(updateValue.Value, "TransactionPaused", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    TransactionCanUpdate(false);
                }
            }
            SetProgress(ProgressState.Update, updateState);
        }

        /// <summary>
        /// Only logs the card details; unlike the other handlers it does not reset the timeout.
        /// Each parameter is appended through its ToString with no separator.
        /// </summary>
        private void ChipDnaClientLibOnCardDetailsEvent(object sender, EventParameters e) {
            var parameters = e.ToList();
            var cardDetailStringBuilder = new StringBuilder();
            parameters.ForEach(param => cardDetailStringBuilder.Append(param));

            UpdateStatusLog(string.Format("Card Details Event: {0}", cardDetailStringBuilder));
        }

        /// <summary>
        /// Resets the timeout and logs all notification parameters in one line.
        /// </summary>
        private void ChipDnaClientLibOnCardNotificationEvent(object sender, EventParameters e)
        {
            UpdateTimer();
            var parameters = e.ToList();
            var cardNotifcationStringBuilder = new StringBuilder();
            parameters.ForEach(param => cardNotifcationStringBuilder.Append(param));
            
            UpdateStatusLog(string.Format("Card Notification Event: {0}", cardNotifcationStringBuilder));

            var notification = GetParameter(parameters, "NOTIFICATION");
            if (notification != null)
            {
                string.Compare("CardProvided", notification.Value, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// The paused dialog loop is queued on the UI thread by TransactionPaused, so this handler
        /// returns without waiting for the operator.
        /// </summary>
        private void ChipDnaClientLibOnTransactionPauseEvent(object sender, EventParameters e)
        {
            UpdateTimer();
            UpdateStatusLog("Transaction Paused Event:", e.ToList());

            TransactionPaused();
        }

        /// <summary>
        /// Returns false without touching the client when configuration reported an error on load,
        /// and disables the transaction controls. Otherwise it may block on the integrator email
        /// prompt before creating the client, and returns true even if client creation failed.
        /// </summary>
        private bool ReloadClient()
        {
            if (ConfigurationHelper.Instance.ErrorOnLoad) {
                SetErrorMessage(ConfigurationHelper.Instance.ErrorOnLoadMessage);
                EnableControls(false);

                return false;
            }

            // Must come before client creation, because that dialog loop can reload settings the
            // client depends on.
            RequestIntergatorEmailAddress();

            initializeChipDnaClient();     
       
            return true;
        }

        /// <summary>
        /// Creates the client from the configured terminal ID, server address and port, and wires
        /// its seven events to this window's handlers. An existing client is kept as is, so new
        /// connection settings only apply after DisposeChipDnaClient has cleared the field. Nothing
        /// is created in the designer.
        /// </summary>
        private void initializeChipDnaClient()
        {
            if (_chipDnaClientLib != null)
                return;

            try
            {
                if (!DesignerProperties.GetIsInDesignMode(this))
                {
                    _chipDnaClientLib = new ClientHelper(
                        ConfigurationHelper.Instance.TerminalId,
                        ConfigurationHelper.Instance.ServerAddress,
                        ConfigurationHelper.Instance.ServerPort);

                    if (_chipDnaClientLib != null)
                    {
                        _chipDnaClientLib.VoiceReferralEvent += ChipDnaClientLibOnVoiceReferral;
                        _chipDnaClientLib.TransactionUpdateEvent += ChipDnaClientLibOnTransactionUpdate;
                        _chipDnaClientLib.TransactionFinishedEvent += ChipDnaClientLibOnTransactionFinished;
                        _chipDnaClientLib.ErrorEvent += ChipDnaClientLibErrorEvent;
                        _chipDnaClientLib.CardDetailsEvent += ChipDnaClientLibOnCardDetailsEvent;
                        _chipDnaClientLib.CardNotificationEvent += ChipDnaClientLibOnCardNotificationEvent;
                        _chipDnaClientLib.TransactionPauseEvent += ChipDnaClientLibOnTransactionPauseEvent;
                    }

                    // Reapplies the refund setting to the bound transaction and enables the
                    // controls once the client exists.
                    CurrentTransaction.RefundsEnabled = ConfigurationHelper.Instance.RefundEnabled;
                    EnableControls(true);
                }
            }
            catch (Exception ex)
            {
                // The exception text stays in the error label and the status log.
                SetErrorMessage(string.Format("ChipDNA Client {0}", ex.Message));
                // Unless the message is exactly "Connection to server failed", any client assigned
                // before the exception is disposed and cleared, so the next ReloadClient builds a
                // new one.
                if (ex.Message.Equals("Connection to server failed") == false)
                {
                    if (_chipDnaClientLib != null)
                    {
                        _chipDnaClientLib.Dispose();
                        _chipDnaClientLib = null;
                    }
                    _chipDnaClientLib = null;
                }
            }
        }

        /// <summary>
        /// Disposes the client, ignoring ClientException from the first Dispose, detaches the
        /// handlers and nulls the field so initializeChipDnaClient will create a fresh client.
        /// </summary>
        private void DisposeChipDnaClient()
        {
            if (_chipDnaClientLib != null)
            {
                try
                {
                    _chipDnaClientLib.Dispose();
                }
                catch (ClientException)
                {
                    // Ignoring errors that only relate to internal state of the ChipDna Client. Not needed by gui.
                }

                _chipDnaClientLib.VoiceReferralEvent -= ChipDnaClientLibOnVoiceReferral;
                _chipDnaClientLib.TransactionUpdateEvent -= ChipDnaClientLibOnTransactionUpdate;
                _chipDnaClientLib.TransactionFinishedEvent -= ChipDnaClientLibOnTransactionFinished;
                _chipDnaClientLib.ErrorEvent -= ChipDnaClientLibErrorEvent;
                _chipDnaClientLib.CardNotificationEvent -= ChipDnaClientLibOnCardNotificationEvent;
                _chipDnaClientLib.TransactionPauseEvent -= ChipDnaClientLibOnTransactionPauseEvent;
                _chipDnaClientLib.Dispose();
                _chipDnaClientLib = null;

                _chipDnaClientLib = null;
            }
        }

        /// <summary>
        /// Produces a log line of the form "Errors: &lt;title&gt; -&gt; &lt;errors&gt;".
        /// </summary>
        private void UpdateStatusLogDisplayErrors(string errorsTitle, string errors)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("Errors: {0} -> {1}", errorsTitle, errors);
            UpdateStatusLog(stringBuilder.ToString());
        }

        /// <summary>
        /// Logs a title followed by the event's parameters. For the title "Transaction Update:"
        /// with UPDATE=TransactionStarted and AMOUNT=100, the line is "Transaction Update:
        /// TransactionStarted -  [AMOUNT - 100]". An empty or null list adds " (No Parameters)".
        /// </summary>
        private void UpdateStatusLog(string text, List<Parameter> parameters)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append(text);

            if (parameters == null || parameters.Count == 0)
            {
                stringBuilder.Append(" (No Parameters)");
            }
            else
            {
                var updateValue = GetParameter(parameters, "UPDATE");
                if (updateValue != null)
                {
                    stringBuilder.AppendFormat(" {0} - ", updateValue.Value);
                }
				foreach (var param in parameters.ToList())
                {
                    // Keys are compared ignoring case, so both skipped keys are left out whatever
                    // their spelling.
                    if (string.Compare("UPDATE", param.Key, StringComparison.InvariantCultureIgnoreCase) == 0 ||
                        string.Compare("RECEIPT_DATA", param.Key, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        // Ignore "update" parameter as already log above "Transaction State".
                        // Ignore "receipt_data" parameter, the RECEIPT event will display this.
                        continue;
                    }
                    stringBuilder.AppendFormat(" [{0} - {1}]", param.Key, param.Value);
                }
            }
            UpdateStatusLog(stringBuilder.ToString());
        }

        private delegate void UpdateStatusLogDelegate(string text);

        /// <summary>
        /// Adds entries only on the UI thread; from other threads it re-enters itself through a
        /// blocking Dispatcher.Invoke, so entries are added in call order.
        /// </summary>
        private void UpdateStatusLog(string text)
        {
            if (CheckAccess())
            {
                _statusHandler.AddEntry(new StatusLogEntry(text));
            }
            else
            {
                Dispatcher.Invoke(new UpdateStatusLogDelegate(UpdateStatusLog), text);
            }
        }

        private delegate void PrintReceiptDataDelegate(ReceiptData receiptData);

        /// <summary>
        /// Marshals onto the receipt control's own dispatcher. The delegate type carries only the
        /// receipt data, so the transaction and the cardholder flag reach the re-entered call
        /// through the lambda's closure.
        /// </summary>
        private void PrintReceiptData(ReceiptData receiptData, Transaction authedTransaction, bool isCardHolderReceipt)
        {
            if (receiptControl.CheckAccess())
            {
                receiptControl.AddReceiptData(receiptData, authedTransaction, isCardHolderReceipt);
            }
            else
            {
                receiptControl.Dispatcher.Invoke(new PrintReceiptDataDelegate(receiptData1 =>
                    {
                        PrintReceiptData(receiptData1, authedTransaction, isCardHolderReceipt);
                    }), receiptData);
            }
        }

        private delegate void TransactionInProgressDelegate(bool inProgress);

        /// <summary>
        /// Reacts only to changes of state. false to true starts the timeout timer; true to false
        /// stops it and, after the flag is written to the old object, binds a new transaction.
        /// Repeating the current state changes nothing but the flag. Calls from other threads block
        /// until the UI thread has applied the change.
        /// </summary>
        private void TransactionInProgress(bool inProgress)
        {
            if (CheckAccess())
            {
                var newTransactionRequired = false;

                if (!CurrentTransaction.InProgress && inProgress)
                {
                    _chipDnaTimeoutTimer.Start();
                }

                if (CurrentTransaction.InProgress && !inProgress)
                {                    
                    _chipDnaTimeoutTimer.Stop();
                    newTransactionRequired = true;
                }				
                
                CurrentTransaction.InProgress = inProgress;

                if (newTransactionRequired)
                {
                    NewTransaction();
                }
            }
            else
            {
                Dispatcher.Invoke(new TransactionInProgressDelegate(TransactionInProgress), inProgress);
            }
        }

        private delegate void TransactionCanUpdateDelegate(bool canUpdate);
        
        /// <summary>
        /// Sets whether edits are still pushed to the server, applied on the UI thread.
        /// </summary>
        private void TransactionCanUpdate(bool canUpdate)
        {
            if (CheckAccess())
            {
                CurrentTransaction.CanUpdate = canUpdate;          
            }
            else
            {
                Dispatcher.Invoke(new TransactionCanUpdateDelegate(TransactionCanUpdate), canUpdate);
            }
        }

        /// <summary>
        /// Asks the server to terminate with no parameters; without a client this does nothing. A
        /// ClientException is shown in full, stack trace included.
        /// </summary>
        private void TerminateTransaction()
        {
            try
            {
                if (_chipDnaClientLib != null)
                    _chipDnaClientLib.TerminateTransaction(null);
            }
            catch (ClientException ex)
            {
                ShowErrorMessageBox(ex.ToString());
            }
        }

        private delegate bool VerifySignatureDelegate();
        /// <summary>
        /// Returns true only when the operator answers Yes; No or closing the dialog counts as not
        /// verified. From another thread the dialog runs through a blocking Invoke and its boxed
        /// result is unboxed.
        /// </summary>
        private bool VerifySignature()
        {
            if (CheckAccess())
            {
                var messageBoxWindow = new MessageBoxWindow(this, "Signature Verification Required",
                    "Signature Verified?", MessageBoxButton.YesNo);
                var dialogResult = messageBoxWindow.ShowDialog();


                return (dialogResult.HasValue && dialogResult.Value);
            }
            else
            {
                return (bool)Dispatcher.Invoke(new VerifySignatureDelegate(VerifySignature), (Object[])null);
            }
        }

        private delegate void TransactionPausedDelegate();
        /// <summary>
        /// Runs the paused-transaction dialog until the server accepts an answer. Accepting
        /// continues with the current amount and reference, and cancelling forces a decline. The
        /// dialog is shown again only while the transaction is still in progress and the reply
        /// carries ERRORS other than NoContactlessTransactionPresent. From another thread it is
        /// queued with BeginInvoke rather than run synchronously.
        /// </summary>
        private void TransactionPaused()
        {
            if (CheckAccess())
            {
                Response response = null;
                bool? dialogResult = false;
                do
                {
                    var transactionPausedWindow = new TransactionPausedWindow(this, CurrentTransaction);
                    dialogResult = transactionPausedWindow.ShowDialog();

                    // The transaction may end while the dialog is open, for example through a
                    // timeout or a finished event; the binding is then a new transaction and
                    // nothing is sent.
                    if (CurrentTransaction.InProgress == false)
                    {
                        ShowErrorMessageBox("Transaction terminated");
                        return;
                    }

                    if (dialogResult.HasValue && dialogResult.Value)
                    {
                        var updateTransaction = new ParameterSet();
                        // Empty values are left out, so the server keeps its own amount or
                        // reference; an amount of "." becomes empty and is dropped.
                        if (!string.IsNullOrEmpty(CurrentTransaction.Amount.Replace(".", string.Empty)))
                        {
                            updateTransaction.Add("AMOUNT", CurrentTransaction.Amount.Replace(".", string.Empty));
                        }
                        if (!string.IsNullOrEmpty(CurrentTransaction.GetReference()))
                        {
                            updateTransaction.Add("REFERENCE", CurrentTransaction.GetReference());
                        }
                        response = _chipDnaClientLib.ContinueTransaction(updateTransaction);
                    }
                    else
                    {
                        var paramerter = new ParameterSet("FORCE_DECLINE", "true");
                        response = _chipDnaClientLib.ContinueTransaction(paramerter);
                    }

                    string errors;
                    if (response.GetValue("ERRORS", out errors))
                    {
                        UpdateStatusLogDisplayErrors("Continue Paused Transaction Errors ->", errors);
                        ShowErrorMessageBox(errors);
                    }
                    else
                    {
                        UpdateStatusLog("Continue Paused Transaction: Transaction type is not modified");
                    }

                    // Leaves the loop when the reply has no errors or the transaction ended
                    // meanwhile.
                    if (!CurrentTransaction.InProgress || !response.ContainsKey("ERRORS"))
                    {
                        break;
                    }

                    var error = response.ToList().Find(x => x.Key.Equals("ERRORS")).Value;
                    // The error code is matched by its enum name appearing anywhere in the ERRORS
                    // text; this error also ends the loop instead of showing the dialog again.
                    if (error.Contains(ClientErrorCodes.NoContactlessTransactionPresent.ToString()))
                    {
                        break;
                    }

                } while (true);
            }
            else
            {
                Dispatcher.BeginInvoke(new TransactionPausedDelegate(TransactionPaused));
            }
        }

        private delegate void PerformVoiceReferralDelegate(string telephoneNumber, VoiceReferralProcessSource processSource);
        /// <summary>
        /// For a PED-side referral the operator is only told to act at the device and nothing is
        /// sent back. Otherwise the operator enters an auth code: a confirmed code is sent as an
        /// approval, and cancelling declines the referral.
        /// </summary>
        private void PerformVoiceReferral(string telephoneNumber, VoiceReferralProcessSource processSource)
        {
            if (CheckAccess())
            {
                // Handle voice referral
                if (processSource == VoiceReferralProcessSource.Pos)
                {
                    var messageBoxWindow = new MessageBoxWindow(this, "Voice Referral",
                        "Please perform the voice referral at the PED.", MessageBoxButton.OK);
                    messageBoxWindow.ShowDialog();
                }
                else
                {
                    var voiceReferralWindow = new VoiceReferralWindow(this, telephoneNumber);
                    var isValidAuthCode = voiceReferralWindow.ShowDialog();
                    if (isValidAuthCode != null && isValidAuthCode.Value)
                    {
                        // User has given us an auth code.
                        var paramerter = new ParameterSet();
                        // true.ToString() sends "True".
                        paramerter.Add("VOICE_REFERRAL_APPROVED", true.ToString());
                        paramerter.Add("AUTH_CODE", voiceReferralWindow.AuthCode);
                        string errors;
                        if (_chipDnaClientLib.ContinueVoiceReferral(paramerter).GetValue("ERRORS", out errors))
                        {
                            HandleVoiceReferalError(errors);
                        }
                    }
                    else
                    {
                        // User hasn't supplied us with one so tell ChipDNA to abort the voice referral transaction.
                        DeclineVoiceReferralTransaction();
                    }
                }
            }
            else
            {
                Dispatcher.Invoke(new PerformVoiceReferralDelegate(PerformVoiceReferral), telephoneNumber, processSource);
            }
        }

        /// <summary>
        /// Shows a specific message when the error text equals the InvalidAuthCodeValue name
        /// (ignoring case) and a generic one otherwise, then always declines the referral. The
        /// operator does not get another chance to enter a code.
        /// </summary>
        private void HandleVoiceReferalError(string error)
        {
            string message;

            if (string.Equals(error, ValidationErrorCode.InvalidAuthCodeValue.ToString(), StringComparison.InvariantCultureIgnoreCase))
            {
                message = "Invalid value for the Auth Code";
            }
            else
            {
                message = string.Format("Voice Referal Error: {0}", error ?? "");
            }

            new MessageBoxWindow(this, "Voice Referral", message, MessageBoxButton.OK).ShowDialog();
            DeclineVoiceReferralTransaction();
        }
        
        /// <summary>
        /// Sends VOICE_REFERRAL_APPROVED as "False"; the reply is not inspected.
        /// </summary>
        private void DeclineVoiceReferralTransaction()
        {
             var cancelParamerter = new ParameterSet("VOICE_REFERRAL_APPROVED", false.ToString());
            _chipDnaClientLib.ContinueVoiceReferral(cancelParamerter);
        }

        private delegate void ShowErrorMessageBoxDelegate(string errorMessage);
        /// <summary>
        /// Shows a modal error box on the UI thread, blocking a calling worker thread until it is
        /// dismissed. The text reads "An error has occurred." followed by a new line and "Reason:"
        /// with the message.
        /// </summary>
        private void ShowErrorMessageBox(string errorMessage)
        {
            if (CheckAccess())
            {
               string message = string.Format("An error has occurred.{0}Reason:{1}", Environment.NewLine, errorMessage);
                new MessageBoxWindow(this, "Error", message, MessageBoxButton.OK).ShowDialog();
            }
            else
            {
                Dispatcher.Invoke(new ShowErrorMessageBoxDelegate(ShowErrorMessageBox), errorMessage);
            }
        }

        private delegate void SetErrorMessageDelegate(string errorMessage);
        /// <summary>
        /// An empty message just clears the label and writes nothing to the log. Any other message
        /// is shown as "Error: &lt;message&gt;" and logged with the same text.
        /// </summary>
        private void SetErrorMessage(string errorMessage)
        {
            if (errorLabel.CheckAccess())
            {
                if (string.IsNullOrEmpty(errorMessage))
                {
                    errorLabel.Content = string.Empty;
                    return;
                }

                string errorMessageText = string.Format("Error: {0}", errorMessage);
                errorLabel.Content = errorMessageText;

                UpdateStatusLog(errorMessageText);
            }
            else
            {
                errorLabel.Dispatcher.Invoke(new SetErrorMessageDelegate(SetErrorMessage), errorMessage);
            }
        }

        /// <summary>
        /// Only a lite terminal ID with no saved email address triggers this. After a notice, the
        /// email dialog repeats until it is confirmed; each cancel offers to exit, and declining to
        /// exit shows the dialog again.
        /// </summary>
        private void RequestIntergatorEmailAddress()
        {
            if (ConfigurationHelper.Instance.currentSettings.IsChipDnaLiteTerminalId && String.IsNullOrEmpty(ConfigurationHelper.Instance.currentSettings.EmailAddress))
            {
                new MessageBoxWindow(this, "Settings Required", Properties.Resources.SettingsEmailAddressRequired, MessageBoxButton.OK).ShowDialog();

                bool? dialogResult;
                do
                {
                    var intergatorEmailWindow = new IntergatorEmailWindow(this);
                    dialogResult = intergatorEmailWindow.ShowDialog();

                    if(dialogResult.HasValue && dialogResult.Value)
                    {
                        ConfigurationHelper.Instance.ReloadSettings();
                    } else {
                        ClientExitOption();
                    }

                } while (!dialogResult.HasValue || !dialogResult.Value);
            }
        }

        /// <summary>
        /// Choosing Yes ends the process at once through Environment.Exit(0), not through
        /// App.Current.Shutdown as the Exit menu does.
        /// </summary>
        private void ClientExitOption()
        {
            var messageBoxWindow = new MessageBoxWindow(this, "Exit", "Do you want to exit ChipDNA Client?", MessageBoxButton.YesNo);
            messageBoxWindow.ShowDialog();
            if (messageBoxWindow.DialogResult != null)
            {
                if ((Boolean)messageBoxWindow.DialogResult)
                {
                    Environment.Exit(0);
                }
            }
        }

        /// <summary>
        /// Cancelling the settings dialog changes nothing. On OK the settings are reloaded, the
        /// error label is cleared and only the changed log size or refund flag is applied. The
        /// client is disposed first only when the new settings require it, because ReloadClient
        /// keeps any existing client.
        /// </summary>
        private void ChangeSettings()
        {
            var settingsWindow = new SettingsWindow(this);
            var dialodResult = settingsWindow.ShowDialog();
            if (dialodResult.HasValue && dialodResult.Value)
            {
                ConfigurationHelper.Instance.ReloadSettings();
                SetErrorMessage(string.Empty);

                if (settingsWindow.CurrentSettings.MaxLogSizeChanged)
                {
                    _statusHandler.SetMaxLogSize(ConfigurationHelper.Instance.MaxStatusLogSize);
                }

                if (settingsWindow.CurrentSettings.RefundsEnabledChanged)
                {
                    CurrentTransaction.RefundsEnabled = ConfigurationHelper.Instance.RefundEnabled;
                }

                if (settingsWindow.CurrentSettings.ClientReloadRequired)
                {
                    DisposeChipDnaClient();
                }

                ReloadClient();
            }
        }

        private delegate void ResetProgressDelegate();
        /// <summary>
        /// Clears the progress list and result image and restores the fixed default border colour.
        /// </summary>
        private void ResetProgress()
        {
            if (CheckAccess())
            {
                progressListBox.Items.Clear();
                progressListBox.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF6F5091"));
                imageProgressResult.Source = null;
            }
            else
            {
                Dispatcher.Invoke(new ResetProgressDelegate(ResetProgress));
            }
        }

        private delegate void SetProgressDelegate(ProgressState progressState, string secondaryText);
        /// <summary>
        /// Replaces the progress list with one status line, plus the secondary text when it is
        /// non-empty. It is ignored unless the current transaction is in progress, which is why
        /// callers set progress before ending a transaction.
        /// </summary>
        private void SetProgress(ProgressState progressState, string secondaryText)
        {
            if (CheckAccess())
            {
                if(CurrentTransaction.InProgress == false)
                {
                    return;
                }
                

                ResetProgress();

                switch (progressState)
                {
                    case ProgressState.Approved:
                        imageProgressResult.Source = FileLoader.Instance.ProgressGreenTick;
                        progressListBox.Items.Add("Approved");
                        progressListBox.BorderBrush = (SolidColorBrush) Application.Current.Resources["ApprovedBrush"];
                        break;

                    case ProgressState.Declined:
                        imageProgressResult.Source = FileLoader.Instance.ProgressRedCross;
                        progressListBox.Items.Add("Declined");
                        progressListBox.BorderBrush = (SolidColorBrush)Application.Current.Resources["DeclinedBrush"];
                        break;

                    case ProgressState.Cancelled:
                        imageProgressResult.Source = FileLoader.Instance.ProgressRedCross;
                        progressListBox.Items.Add("Cancelled");
                        progressListBox.BorderBrush = (SolidColorBrush)Application.Current.Resources["DeclinedBrush"];
                        break;

                    case ProgressState.Terminated:
                        imageProgressResult.Source = FileLoader.Instance.ProgressRedCross;
                        progressListBox.Items.Add("Terminated");
                        progressListBox.BorderBrush = (SolidColorBrush)Application.Current.Resources["DeclinedBrush"];
                        break;

                    case ProgressState.Error:
                        // Error and Update show no result image; only the Approved, Declined,
                        // Cancelled and Terminated states set one.
                        imageProgressResult.Source = null;
                        progressListBox.Items.Add("Error");
                        progressListBox.BorderBrush = (SolidColorBrush)Application.Current.Resources["DeclinedBrush"];
                        break;

                    case ProgressState.Update:
                        imageProgressResult.Source = null;
                        progressListBox.Items.Add("In Progress...");
                        progressListBox.BorderBrush = (SolidColorBrush)Application.Current.Resources["BorderBrush"];
                        break;

                    case ProgressState.None:
                    default:
                        imageProgressResult.Source = null;
                        progressListBox.Items.Add(string.Empty);
                        progressListBox.BorderBrush = (SolidColorBrush)Application.Current.Resources["BorderBrush"];
                        break;
                }

                if (!string.IsNullOrEmpty(secondaryText))
                {
                    progressListBox.Items.Add(secondaryText);
                }
            }
            else
            {
                Dispatcher.Invoke(new SetProgressDelegate(SetProgress), progressState, secondaryText);
            }
        }

        /// <summary>
        /// Forces every bound TextBox in the window to write its current text to its source, so
        /// values typed but not yet committed reach the transaction.
        /// </summary>
        private void ValidateControls()
        {
            var textBoxes = MahApps.Metro.Controls.TreeHelper.FindChildren<TextBox>(this);
            foreach (TextBox textBox in textBoxes)
            {
                if (textBox != null)
                {
                    var binding = textBox.GetBindingExpression(TextBox.TextProperty);
                    if (binding != null)
                        binding.UpdateSource();
                }
            }
        }

        /// <summary>
        /// Drives the transaction's IsDisabled flag, which is the inverse of enable, and the
        /// terminate menu item.
        /// </summary>
        private void EnableControls(bool enable)
        {
            CurrentTransaction.IsDisabled = !enable;
            menuTerminateTransaction.IsEnabled = enable;
        }

        /// <summary>
        /// Returns the first parameter whose key matches ignoring case; it returns null when the
        /// list is null, empty or has no match.
        /// </summary>
        private static Parameter GetParameter(List<Parameter> parameters, String key)
        {
            if (parameters == null || parameters.Count == 0)
            {
                return null;
            }

            return parameters.Find(n => string.Compare(key, n.Key, StringComparison.InvariantCultureIgnoreCase) == 0);
        }

        private void progressListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}

/*
 * Drives a console menu for a payment client. Each key press maps to a method that prompts for
 * values and packs them into a ParameterSet, adding any per-command extra parameters from the
 * config file. That method then calls the matching ClientHelper request and prints the errors or
 * results it returns. Later results, such as a finished transaction, a pause, a referral or card
 * details, come back through event handlers attached in the constructor, which print their
 * parameters and receipts. Volatile flags link the two sides: starting a transaction or a card
 * read hides the menu, and the finished and card-details handlers clear the flags and show it
 * again. Receipts are also written to text files under a Receipts folder when saving was chosen at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Zaltavex.ChipDna.Client
{
    /// <summary>
    /// Holds one ClientHelper for its whole life. Run must be called to start the menu, and
    /// entering Q is the only path in Run that disposes the helper and returns.
    /// </summary>
    internal class Client
    {
        /// <summary>
        /// Prompt texts and fallback answers for the voice-referral and deferred-authorization
        /// continue steps. A default is sent when the user just presses Enter.
        /// </summary>
        private const string AuthCodeInput = "\r\nPlease Enter Auth Code (Default=12345)";
        private const string VoiceReferralContinue = "\r\nVoice Referral Approved [True,False] (Default=True)";
        private const string VoiceReferralError = "ContinueVoiceReferral Errors";
        private const string VoiceReferralTelNumber = "\r\nVoice Referral Telephone Number: ";
        private const string VoiceReferralDefault = "True";
        private const string AuthCodeDefault = "12345";

        private const string DeferredAuthorizationContinue = "\r\nDeferred Authorization Approved [True,False] (Default=True)";
        private const string DeferredAuthorizationError = "ContinueDeferredAuthorization Errors";
        private const string DeferredAuthorizationDefault = "True";

        /// <summary>
        /// Referral state. Required is set by the referral event when the source is "Pos", and Done
        /// is set once F has been answered; Done hides the menu until ResetTransaction runs. The
        /// fields are volatile, so a write made by an event handler on another thread is seen by
        /// the console loop.
        /// </summary>
        private volatile bool voiceReferralRequired;
        private volatile bool voiceReferralDone;

        /// <summary>
        /// Chosen once in the constructor. When true, PrintReceiptData also writes each receipt to
        /// a file.
        /// </summary>
        private readonly bool saveReceipt;

        /// <summary>
        /// Deferred-authorization counterparts of the referral flags: Requested is set by the event
        /// and Done after D is answered, and Done hides the menu until the next reset.
        /// </summary>
        private volatile bool deferredAuthorizationRequested;
        private volatile bool deferredAuthorizationDone;

        /// <summary>
        /// Set by StartTransaction and GetCardDetails before their request goes out; while either
        /// is true, PrintConsoleCommands prints nothing. The transaction-finished and card-details
        /// handlers clear them.
        /// </summary>
        private volatile bool transactionInProgress;
        private volatile bool getCardDetailsInProgress;

        /// <summary>
        /// Flipped by the + key. When true, PrintErrorEvent adds the full exception text after the
        /// message chain.
        /// </summary>
        private bool verboseLogEnabled;

        /// <summary>
        /// Menu text built once in the constructor. Each line is a key, a tab and a label, and
        /// every key listed must match a case in ComputeInput or Run to do anything.
        /// </summary>
        private readonly StringBuilder consoleCommands;
        /// <summary>
        /// The single library connection used by every request below and the source of every event
        /// handled below.
        /// </summary>
        private readonly ClientHelper chipDnaClientLib;

        /// <summary>
        /// Mirrors whether the request-queue completion handler is attached, so the Y toggle adds
        /// it once and removes it only after adding it.
        /// </summary>
        private bool requestQueueRunCompletedEventSubscribed;

        /// <summary>
        /// Config source for the API key, the extra parameters per command and the merchant values
        /// that override receipt lines.
        /// </summary>
        private readonly ConfigFileParser settings;

        /// <summary>
        /// Sets console encoding, builds the menu, picks a ClientHelper constructor and attaches
        /// every event handler except the request-queue one, which Y attaches later. With an API
        /// key, an empty identifier selects the overload without an identifier. Without a key, the
        /// identifier is passed as given, even when empty or null.
        /// </summary>
        public Client(string identifier, string address, int port, string sslHost, bool receiptIsSaved, ConfigFileParser settings)
        {
            // UTF-8 output lets non-ASCII characters, such as the currency sign in the amount
            // prompts, be written as UTF-8.
            Console.OutputEncoding = Encoding.UTF8;

            this.settings = settings;

            saveReceipt = receiptIsSaved;

            consoleCommands = new StringBuilder();

            // The order of these appends is the order shown on screen. It is not tied to the order
            // of ComputeInput's cases.
            consoleCommands.Append("S \t Current Status\r\n");
            consoleCommands.Append("N \t Get Card Status\r\n");
            consoleCommands.Append("W \t Get Merchant Data\r\n");
            consoleCommands.Append("M \t Set Idle Message On Supported PED\r\n");
            consoleCommands.Append("R \t Process Refund By Reference\r\n");
            consoleCommands.Append("P \t Start Transaction\r\n");
            consoleCommands.Append("C \t Confirm Transaction\r\n");
            consoleCommands.Append("V \t Void Transaction\r\n");
            consoleCommands.Append("T \t Terminate Transaction\r\n");
            consoleCommands.Append("U \t Update Transaction\r\n");
            consoleCommands.Append("K \t Release Card\r\n");
            consoleCommands.Append("L \t Continue Transaction\r\n");
            consoleCommands.Append("F \t Continue Voice Referral\r\n");
            consoleCommands.Append("D \t Continue Deferred Authorization\r\n");
            consoleCommands.Append("J \t Continue Signature Verification\r\n");
            consoleCommands.Append("I \t Transaction Information\r\n");
            consoleCommands.Append("+ \t Toggle Client Verbose Debug\r\n");
            consoleCommands.Append("X \t Request TMS Update\r\n");
            consoleCommands.Append("G \t Get Card Details\r\n");
            consoleCommands.Append("Q \t Quit Client Application\r\n");

            consoleCommands.Append("B \t Open Pass Thru Session\r\n");
            consoleCommands.Append("E \t Close Pass Thru Session\r\n");
            consoleCommands.Append("H \t Send Pass Thru Command\r\n");

            consoleCommands.Append("O \t Connect And Configure\r\n");
            consoleCommands.Append("A \t Custom Command\r\n");
            consoleCommands.Append("Y \t Show/Hide the Request Queue Event response\r\n");
            consoleCommands.Append("Z \t Run the Request Queue\r\n");

            // Only a null key selects the key-less constructor; an empty but non-null key still
            // takes the keyed path.
            if (settings.ApiKey != null)
            {
                if (!string.IsNullOrEmpty(identifier))
                    chipDnaClientLib = new ClientHelper(identifier, address, port, sslHost, settings.ApiKey);
                else
                    chipDnaClientLib = new ClientHelper(address, port, sslHost, settings.ApiKey);
            }
            else
            {
                chipDnaClientLib = new ClientHelper(identifier, address, port, sslHost);
            }

            // Handlers are attached before any request can be sent, so events from the first
            // command reach them. None are detached later except the request-queue handler.
            chipDnaClientLib.VoiceReferralEvent += ChipDnaClientLibOnVoiceReferral;
            chipDnaClientLib.DeferredAuthorizationEvent += ChipDnaClientLibOnDeferredAuthorization;
            chipDnaClientLib.TransactionFinishedEvent += ChipDnaClientLibOnTransactionFinished;
            chipDnaClientLib.TransactionUpdateEvent += ChipDnaClientLibOnTransactionUpdate;
            chipDnaClientLib.CardNotificationEvent += ChipDnaClientLibOnCardNotification;
            chipDnaClientLib.SignatureVerificationRequestedEvent += ChipDnaClientLibOnSignatureVerificationRequested;
            chipDnaClientLib.CardDetailsEvent += ChipDnaClientLibOnCardDetails;
            chipDnaClientLib.TransactionPauseEvent += ChipDnaClientLibOnTransactionPause;
            chipDnaClientLib.PaymentDeviceAvailabilityChangeEvent += ChipDnaClientLibOnPaymentDeviceAvailabilityChangeEvent;
            chipDnaClientLib.TmsUpdateEvent += ChipDnaClientLibOnTmsUpdateEvent;
            chipDnaClientLib.ErrorEvent += ChipDnaClientLibOnErrorEvent;
            chipDnaClientLib.UpdateTransactionParametersFinishedEvent +=
                ChipDnaClientLibOnUpdateTransactionParametersFinishedEvent;

            chipDnaClientLib.SendPassThruCommandResponseEvent += ChipDnaClientLibOnPassThruResponseEvent;
            chipDnaClientLib.OpenPassThruSessionResponseEvent += ChipDnaClientLibOnOpenPassThruSessionResponseEvent;

            chipDnaClientLib.ConnectAndConfigureEvent += ChipDnaClientLibOnConnectAndConfigureEvent;
            chipDnaClientLib.ConfigurationUpdateEvent += ChipDnaClientLibOnConfigurationUpdateEvent;

            chipDnaClientLib.DccRateInformationEvent += ChipDnaClientLibOnDccRateInformationEvent;
        }

        /// <summary>
        /// Turns the config's extra parameters for one command name into a ParameterSet that each
        /// request method merges. Each entry takes one of three paths: prompt the user when
        /// GetInput is set, send an empty string when the default is the literal ":EMPTY:", or
        /// otherwise send the default as it stands, which may be null. For example, an entry with
        /// GetInput false and default "5" adds its key with "5" and asks nothing.
        /// </summary>
        private ParameterSet GetExtraParams(string commandName)
        {
            List<ExtraParameter> extraParameters = settings.GetExtraParameters(commandName);

            ParameterSet extraParameterSet = new ParameterSet();
            foreach (ExtraParameter extraParameter in extraParameters)
            {
                // Prompting goes through AddUserInputToParameters, so a blank answer may leave the
                // key out entirely instead of adding it empty.
                if (extraParameter.GetInput)
                {
                    AddUserInputToParameters(extraParameterSet, extraParameter.Key, extraParameter.Description,
                        extraParameter.DefaultValue);
                }
                else if (extraParameter.DefaultValue != null && extraParameter.DefaultValue.Equals(":EMPTY:"))
                {
                    // The marker sends the key with an empty value rather than the marker text
                    // itself.
                    extraParameterSet.Add(extraParameter.Key, "");
                }
                else
                {
                    extraParameterSet.Add(extraParameter.Key, extraParameter.DefaultValue);
                }
            }

            return extraParameterSet;
        }

        /// <summary>
        /// Answers a pending deferred authorization when D is pressed. A blank answer sends "True";
        /// anything else is passed as typed, with no check that it is a boolean. Whatever the
        /// response, Done is set and Requested cleared, so the menu stays hidden until the
        /// transaction-finished event resets state.
        /// </summary>
        private void PerformDeferredAuthorization()
        {
            ParameterSet parameterSet = new ParameterSet();

            string deferredAuthValue = GetUserInput(DeferredAuthorizationContinue);
            if (string.IsNullOrEmpty(deferredAuthValue))
            {
                deferredAuthValue = DeferredAuthorizationDefault;
            }

            parameterSet.Add("DEFERRED_AUTHORIZATION_APPROVED", deferredAuthValue);

            parameterSet.Add(GetExtraParams("ContinueDeferredAuthorization"));

            Response response = chipDnaClientLib.ContinueDeferredAuthorization(parameterSet);
            // The return of GetValue is not checked; the emptiness test on errors alone decides
            // whether anything prints.
            response.GetValue("ERRORS", out string errors);
            if (!string.IsNullOrEmpty(errors))
            {
                Console.WriteLine(ErrorsString(DeferredAuthorizationError, errors));
            }

            deferredAuthorizationDone = true;
            deferredAuthorizationRequested = false;
        }

        /// <summary>
        /// Prompts for one value and adds it to set under key only when there is something to send.
        /// The prompt shows "default= X" or "Optional". A blank answer takes defaultVal unless that
        /// is empty or ":EMPTY:". Traced: default "10" and Enter gives "10"; default null and Enter
        /// adds nothing; default ":EMPTY:" and Enter adds the key with "".
        /// </summary>
        private void AddUserInputToParameters(ParameterSet set, string key, string description, string defaultVal)
        {
            StringBuilder prompt = new StringBuilder();
            prompt.Append("\r\nPlease enter ");
            prompt.Append(description);
            prompt.Append(" (");
            if (!string.IsNullOrEmpty(defaultVal))
            {
                prompt.Append("default= ");
                prompt.Append(defaultVal);
            }
            else
            {
                prompt.Append("Optional");
            }

            prompt.Append(")");

            string response = GetUserInput(prompt.ToString());

            response = string.IsNullOrEmpty(response) && !string.IsNullOrEmpty(defaultVal) &&
                       !defaultVal.Equals(":EMPTY:", StringComparison.CurrentCulture)
                ? defaultVal
                : response;

            // With the ":EMPTY:" default, a null response, as ReadLine returns at end of input, is
            // stored as an empty string.
            if (!string.IsNullOrEmpty(response) || (defaultVal != null && defaultVal.Equals(":EMPTY:")))
            {
                set.Add(key, response ?? "");
            }
        }

        /// <summary>
        /// Starts a card-present transaction when P is pressed. State is reset and
        /// transactionInProgress set before any prompt, so after this returns the menu stays hidden
        /// until the transaction-finished event arrives. Only errors in the immediate response are
        /// printed here; the outcome itself comes through the event handlers.
        /// </summary>
        private void PerformStartTransaction()
        {
            ResetTransaction();
            transactionInProgress = true;

            ParameterSet parameterSet = new ParameterSet();

            string amount = GetAmount(true);
            string amountType = GetAmountType(true);
            string tranType = GetType(true, "Sale");
            // The default reference is a fixed prefix, the chosen type and a 14-digit local
            // timestamp, so it changes every second. GetReference returns it when the reference is
            // left blank, so REFERENCE is never empty for this command.
            string defaultReference = $"ChipDNA-{tranType}-{DateTime.Now:yyyyMMddHHmmss}";
            string tranRef = GetReference(true, defaultReference);
            string batchRef = GetBatchReference(true);

            // Any non-blank answer other than "false", in any case, is forwarded verbatim, so
            // "yes" or "1" also request key entry.
            string panKeyEnty = GetUserInput("\r\nPerform Pan Key Entry? [True,False] (False - Optional)");

            if (!string.IsNullOrEmpty(panKeyEnty) &&
                !panKeyEnty.Equals("false", StringComparison.InvariantCultureIgnoreCase))
            {
                parameterSet.Add("PAN_KEY_ENTRY", panKeyEnty);

                // Address and postcode are asked only for non-refund key entry. With a null
                // default, each is added only when the user types something.
                if (!tranType.Equals("Refund", StringComparison.InvariantCultureIgnoreCase))
                {
                    AddUserInputToParameters(parameterSet, "CARDHOLDER_ADDRESS", "address information ", null);
                    AddUserInputToParameters(parameterSet, "CARDHOLDER_ZIPCODE", "Postcode/Zipcode", null);
                }
            }

            if (!string.IsNullOrEmpty(amount))
            {
                // A blank amount is left out; nothing here rejects it even though the prompt says
                // it is required.
                parameterSet.Add("AMOUNT", amount);
            }

            if (!string.IsNullOrEmpty(amountType))
            {
                parameterSet.Add("AMOUNT_TYPE", amountType);
            }

            parameterSet.Add("REFERENCE", tranRef);
            parameterSet.Add("TRANSACTION_TYPE", tranType);

            // Credential-on-file and tipping fields go only with the Sale type, matched
            // case-insensitively, so a hand-typed "sale" also qualifies.
            if (tranType.Equals("Sale", StringComparison.InvariantCultureIgnoreCase))
            {
                bool firstStore = GetFirstStore();
                // GetFirstStore maps blank or unparsable input to false, so this key is always
                // "True" or "False" for a sale.
                parameterSet.Add("CREDENTIAL_ON_FILE_FIRST_STORE", firstStore.ToString());

                if (firstStore)
                {
                    // The reason is added even when blank, since it comes straight from the prompt
                    // with no default.
                    parameterSet.Add("CREDENTIAL_ON_FILE_REASON", GetFirstStoreReason());
                }

                // A blank tipping answer yields "Default", so TIPPING_SUPPORT is always present
                // for sales.
                string tippingSupport = GetTippingMethod(false, "Default");
                parameterSet.Add("TIPPING_SUPPORT", tippingSupport);
            }

            if (!string.IsNullOrEmpty(batchRef))
            {
                parameterSet.Add("BATCH_REFERENCE", batchRef);
            }

            // Extra parameters are merged last. What happens to a key already in the set is up to
            // ParameterSet.Add.
            parameterSet.Add(GetExtraParams("StartTransaction"));

            Response response = chipDnaClientLib.StartTransaction(parameterSet);

            if (response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("StartTransaction Errors", errors));
            }
        }

        /// <summary>
        /// Main loop: prints the menu when allowed, reads one line, upper-cases and trims it, and
        /// dispatches it. Blank lines are skipped and the loop goes round again. Q disposes the
        /// helper and returns; any exception other than ClientException from a command leaves this
        /// method uncaught.
        /// </summary>
        public void Run()
        {
            while (true)
            {
                PrintConsoleCommands();

                string input = Console.ReadLine();

                if (!string.IsNullOrEmpty(input))
                {
                    // Upper-casing and trimming make "q" or " p " act as Q and P.
                    input = input.ToUpper().Trim();
                    if (input.Equals("Q"))
                    {
                        chipDnaClientLib.Dispose();
                        return;
                    }

                    ComputeInput(input);
                }
            }
        }

        /// <summary>
        /// Prints the menu only when no transaction, card read, answered referral or answered
        /// deferred authorization is outstanding. The handlers that end those states call this
        /// again, so the menu reappears when they finish.
        /// </summary>
        private void PrintConsoleCommands()
        {
            if (transactionInProgress || getCardDetailsInProgress || deferredAuthorizationDone || voiceReferralDone)
                return;

            Console.WriteLine("\r\n{0}Press Key:\r\n", consoleCommands);
        }

        /// <summary>
        /// Clears all six state flags. Called before a new transaction or card read and by the
        /// transaction-finished handler.
        /// </summary>
        private void ResetTransaction()
        {
            transactionInProgress = false;
            getCardDetailsInProgress = false;

            voiceReferralRequired = false;
            voiceReferralDone = false;

            deferredAuthorizationRequested = false;
            deferredAuthorizationDone = false;
        }

        /// <summary>
        /// Maps a menu key to its command. Keys not listed, including Q, which Run handles first,
        /// fall through and do nothing. Only ClientException is caught and printed here; other
        /// exceptions propagate to Run.
        /// </summary>
        private void ComputeInput(string input)
        {
            try
            {
                switch (input)
                {
                    case "M":
                    {
                        SetIdleMessage();
                        break;
                    }

                    case "R":
                    {
                        PerformRefundTransactionByReference();
                        break;
                    }

                    case "C":
                    {
                        PerformConfirmTransaction();
                        break;
                    }

                    case "V":
                    {
                        PerformVoidTransaction();
                        break;
                    }

                    case "I":
                    {
                        PerformGetTransactionInformation();
                        break;
                    }

                    case "P":
                    {
                        PerformStartTransaction();
                        break;
                    }

                    case "K":
                    {
                        PerformReleaseCard();
                        break;
                    }

                    case "L":
                    {
                        PerformContinueTransaction();
                        break;
                    }

                    case "U":
                    {
                        DoUpdateTransaction();
                        break;
                    }

                    case "T":
                    {
                        PerformTerminateTransaction();
                        break;
                    }

                    case "F":
                    {
                        PerformVoiceReferral();
                        break;
                    }

                    case "D":
                    {
                        PerformDeferredAuthorization();
                        break;
                    }

                    case "+":
                    {
                        // Verbose mode affects only what PrintErrorEvent prints.
                        verboseLogEnabled = !verboseLogEnabled;
                        Console.WriteLine("VerboseLogEnabled: {0}", verboseLogEnabled);

                        break;
                    }

                    case "S":
                    {
                        GetStatus();
                        break;
                    }

                    case "W":
                    {
                        GetMerchantData();
                        break;
                    }

                    case "N":
                    {
                        GetCardStatus();
                        break;
                    }

                    case "X":
                    {
                        RequestTmsUpdate();
                        break;
                    }

                    case "G":
                    {
                        PerformGetCardDetails();
                        break;
                    }

                    case "B":
                    {
                        OpenPassThruSession();
                        break;
                    }

                    case "E":
                    {
                        ClosePassThruSession();
                        break;
                    }

                    case "H":
                    {
                        SendPassThruCommand();
                        break;
                    }

                    case "O":
                    {
                        ConnectAndConfigure();
                        break;
                    }

                    case "A":
                    {
                        PerformCustomCommand();
                        break;
                    }

                    case "J":
                    {
                        PerformContinueSignatureVerification();
                        break;
                    }

                    case "Y":
                    {
                        ToggleRequestQueueRunCompletedEvent();
                        break;
                    }

                    case "Z":
                    {
                        RunRequestQueue();
                        break;
                    }
                }
            }
            catch (ClientException clientException)
            {
                PrintErrorEvent(clientException);
            }
        }

        /// <summary>
        /// Prints an exception and the messages of its inner chain. The outer message comes first
        /// with no separator, then each inner message followed by CRLF. The chain stops at the
        /// first inner exception with an empty message. Traced: outer "A" wrapping "B" wrapping "C"
        /// gives "AB\r\nC\r\n". With verbose logging, the exception's full ToString follows.
        /// </summary>
        private void PrintErrorEvent(Exception exception)
        {
            if (exception == null)
                return;

            StringBuilder errorMessageStack = new StringBuilder();
            errorMessageStack.Append(exception.Message);

            for (Exception innerException = exception.InnerException;
                innerException != null && !string.IsNullOrEmpty(innerException.Message);
                innerException = innerException.InnerException)
            {
                errorMessageStack.Append(innerException.Message + "\r\n");
            }

            if (verboseLogEnabled)
                Console.WriteLine("ERROR: {0}:\r\n{1} ", errorMessageStack, exception);
            else
                Console.WriteLine("ERROR: {0}", errorMessageStack);
        }

        /// <summary>
        /// Requests a terminal management update. Each of the three prompts is optional, and a
        /// blank answer omits its key, so the default named in the prompt is not sent from here.
        /// </summary>
        private void RequestTmsUpdate()
        {
            ParameterSet parameterSet = new ParameterSet();

            string tmsRequestType =
                GetUserInput("\r\nTMS Request Type [TmsConfiguration] (Default=TmsConfiguration)");

            if (!string.IsNullOrEmpty(tmsRequestType))
            {
                parameterSet.Add("TMS_REQUEST_TYPE", tmsRequestType);
            }

            string configurationUpdateType = GetUserInput("\r\nConfiguration Update Type [Partial,Full] (Default=Partial)");

            if (!string.IsNullOrEmpty(configurationUpdateType))
            {
                parameterSet.Add("UPDATE_TYPE", configurationUpdateType);
            }

            string configurationUpdateSchedule =
                GetUserInput("\r\nConfiguration Update Schedule [Immediate,MaintenanceTime] (Default=Immediate)");

            if (!string.IsNullOrEmpty(configurationUpdateSchedule))
            {
                parameterSet.Add("CONFIGURATION_UPDATE_SCHEDULE", configurationUpdateSchedule);
            }

            parameterSet.Add(GetExtraParams("RequestTmsUpdate"));

            Response response = chipDnaClientLib.RequestTmsUpdate(parameterSet);
            // ContainsKey guards GetValue, so errors print only when the key exists in the
            // response.
            if (response.ContainsKey("ERRORS") && response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("RequestTmsConfigUpdate Errors", errors));
            }
        }

        /// <summary>
        /// Sets the idle-screen text. A blank entry still sends the request, just without an
        /// IDLE_MESSAGE key.
        /// </summary>
        private void SetIdleMessage()
        {
            string idleMessage = GetUserInput("\r\nPlease Enter Message For Idle Screen");

            ParameterSet parameterSet = new ParameterSet();

            if (!string.IsNullOrEmpty(idleMessage))
            {
                parameterSet.Add("IDLE_MESSAGE", idleMessage);
            }

            parameterSet.Add(GetExtraParams("SetIdleMessage"));

            Response response = chipDnaClientLib.SetIdleMessage(parameterSet);
            if (response.ContainsKey("ERRORS") && response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("SetIdleMessage Errors", errors));
            }
        }

        /// <summary>
        /// Lists the status groups that can be requested, then gathers the extra parameters and the
        /// user's selection. The response is parsed into a status object only when it carries no
        /// ERRORS key, so the status is printed only in that case.
        /// </summary>
        private void GetStatus()
        {
            Console.WriteLine(
                "VERSION_INFORMATION\nCHIPDNA_STATUS\nPAYMENT_DEVICE_STATUS\nREQUEST_QUEUE_STATUS\nTMS_STATUS\nPAYMENT_PLATFORM_STATUS");

            ParameterSet requestedParameterSet = new ParameterSet();

            requestedParameterSet.Add(GetExtraParams("GetStatus"));

            // GetRequestedParameterSet prompts after the extra parameters are merged, so its
            // duplicate check also skips names the config already set.
            Response response = chipDnaClientLib.GetStatus(GetRequestedParameterSet(requestedParameterSet));
            ChipDnaStatus status = null;

            if (response.ContainsKey("ERRORS") && response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("GetStatus Errors", errors));
            }
            else
            {
                status = ChipDnaStatus.ParseFromResponse(response);
            }

            if (status != null)
                Console.WriteLine(status);
        }

        /// <summary>
        /// Fetches merchant data with an empty parameter set and no extra-parameter lookup. Errors
        /// are printed, and the parsed merchant data is printed afterwards either way.
        /// </summary>
        private void GetMerchantData()
        {
            Response response = chipDnaClientLib.GetMerchantData(new ParameterSet());

            if (response.ContainsKey("ERRORS") && response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("GetMerchantData Errors", errors));
            }

            Console.WriteLine(MerchantData.ParseFromResponse(response).ToString());
        }

        /// <summary>
        /// Queries card status with an optional notification mode. The response is wrapped and
        /// printed whether or not errors came back; the error title used here reads GetStatus.
        /// </summary>
        private void GetCardStatus()
        {
            ParameterSet parameterSet = new ParameterSet();

            string cardNotificationEvents =
                GetUserInput("\r\nEnter CardNotificationEvents [Transactions,Always] (Optional)");
            if (!string.IsNullOrEmpty(cardNotificationEvents))
            {
                parameterSet.Add("CARD_NOTIFICATION_EVENTS", cardNotificationEvents);
            }

            parameterSet.Add(GetExtraParams("GetCardStatus"));

            Response response = chipDnaClientLib.GetCardStatus(parameterSet);
            if (response.ContainsKey("ERRORS") && response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("GetStatus Errors", errors));
            }

            Console.WriteLine(new DeviceCardStatusDataObject(response));
        }

        /// <summary>
        /// Answers a voice referral when F is pressed; a blank approval becomes "True" and a blank
        /// auth code becomes "12345". Like the deferred-authorization step, it marks the referral
        /// done whatever the response, which keeps the menu hidden until the finished event resets
        /// state.
        /// </summary>
        private void PerformVoiceReferral()
        {
            ParameterSet parameterSet = new ParameterSet();

            string voiceReferralValue = GetUserInput(VoiceReferralContinue);
            if (string.IsNullOrEmpty(voiceReferralValue))
            {
                voiceReferralValue = VoiceReferralDefault;
            }

            parameterSet.Add("VOICE_REFERRAL_APPROVED", voiceReferralValue);

            string authCode = GetUserInput(AuthCodeInput);
            if (string.IsNullOrEmpty(authCode))
            {
                authCode = AuthCodeDefault;
            }

            parameterSet.Add("AUTH_CODE", authCode);

            parameterSet.Add(GetExtraParams("ContinueVoiceReferral"));

            Response response = chipDnaClientLib.ContinueVoiceReferral(parameterSet);

            response.GetValue("ERRORS", out string errors);
            if (!string.IsNullOrEmpty(errors))
            {
                Console.WriteLine(ErrorsString(VoiceReferralError, errors));
            }

            voiceReferralDone = true;
            voiceReferralRequired = false;
        }

        /// <summary>
        /// Formats a titled error line that starts with CRLF. A null title or null errors become
        /// empty, so the result is never null. Example: ("VoidTransaction Errors", "X") gives
        /// "\r\nErrors: [VoidTransaction Errors]\tX".
        /// </summary>
        private static string ErrorsString(string errorsTitle, string errors)
        {
            errorsTitle = errorsTitle ?? "";
            errors = errors ?? "";

            StringBuilder str = new StringBuilder();
            str.Append("\r\n");
            str.AppendFormat("Errors: [{0}]\t{1}", errorsTitle, errors);
            return str.ToString();
        }

        /// <summary>
        /// Refunds an earlier sale by its reference. The type is fixed, so the default reference
        /// always contains "refundbyref". A blank sale reference or date is simply left out;
        /// nothing here enforces the "Required" label. Result, transaction ID, receipt, errors and
        /// error description are read from this synchronous response and printed in that order.
        /// </summary>
        private void PerformRefundTransactionByReference()
        {
            string tranType = "refundbyref";

            // The same 14-digit timestamp pattern as in StartTransaction, here built with
            // string.Format.
            string defaultReference = string.Format("ChipDNA-{0}-{1}", tranType, DateTime.Now.ToString("yyyyMMddHHmmss"));
            string amount = GetAmount(true);
            string reference = GetReference(true, defaultReference);
            string saleRef = GetUserInput("\r\nPlease Enter Sale Reference (Required)");
            string saleDateTime = GetUserInput("\r\nPlease Enter Sale Date And Time (Optional)");

            ParameterSet parameterSet = new ParameterSet();

            if (!string.IsNullOrEmpty(amount))
            {
                parameterSet.Add("AMOUNT", amount);
            }

            if (!string.IsNullOrEmpty(saleRef))
            {
                parameterSet.Add("SALE_REFERENCE", saleRef);
            }

            if (!string.IsNullOrEmpty(reference))
            {
                parameterSet.Add("REFERENCE", reference);
            }

            if (!string.IsNullOrEmpty(saleDateTime))
            {
                parameterSet.Add("SALE_DATE_TIME", saleDateTime);
            }

            // Extra parameters are looked up under the library call's name,
            // "LinkedRefundTransaction", rather than the menu label.
            parameterSet.Add(GetExtraParams("LinkedRefundTransaction"));

            Response response = chipDnaClientLib.LinkedRefundTransaction(parameterSet);

            if(response.GetValue("TRANSACTION_RESULT", out string transactionResult))
            {
                Console.WriteLine("Refund By Reference Result: {0}", transactionResult);
            }
            
            if (response.GetValue("TRANSACTION_ID", out string transactionId))
            {
                Console.WriteLine("Transaction ID: {0}", transactionId);
            }

            if (response.GetValue("RECEIPT_DATA", out string receiptDataXml))
            {
                // RECEIPT_DATA holds XML. It is parsed and printed, and saved to a file when
                // receipt saving is on.
                PrintReceiptData(ReceiptData.GetReceiptDataFromXml(receiptDataXml));
            }

            if (response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("RefundTransactionByReference Errors", errors));
            }

            if (response.GetValue("ERROR_DESCRIPTION", out string errorDescription))
            {
                Console.WriteLine("ErrorDescription: {0}", errorDescription);
            }
        }

        /// <summary>
        /// Confirms a transaction by reference. No default reference is given, so a blank entry
        /// returns "" and REFERENCE is omitted. Amount, gratuity and the close flag are optional
        /// and added only when typed. The response is handled the same way as for void and refund.
        /// </summary>
        private void PerformConfirmTransaction()
        {
            string reference = GetReference(true, "");
            string amount = GetAmount(false);
            string gratuity = GetGratuity(false);
            string closeTransaction = GetCloseTransaction(false);

            ParameterSet parameterSet = new ParameterSet();

            if (!string.IsNullOrEmpty(reference))
            {
                parameterSet.Add("REFERENCE", reference);
            }

            if (!string.IsNullOrEmpty(amount))
            {
                parameterSet.Add("AMOUNT", amount);
            }

            if (!string.IsNullOrEmpty(gratuity))
            {
                parameterSet.Add("GRATUITY", gratuity);
            }

            if (!string.IsNullOrEmpty(closeTransaction))
            {
                parameterSet.Add("CLOSE_TRANSACTION", closeTransaction);
            }

            parameterSet.Add(GetExtraParams("ConfirmTransaction"));

            Response response = chipDnaClientLib.ConfirmTransaction(parameterSet);

            if (response.GetValue("TRANSACTION_RESULT", out string transactionResult))
            {
                Console.WriteLine("Confirmed Transaction Result: {0}", transactionResult);
            }

            if (response.GetValue("RECEIPT_DATA", out string receiptDataXml))
            {
                PrintReceiptData(ReceiptData.GetReceiptDataFromXml(receiptDataXml));
            }

            if (response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("ConfirmTransaction Errors", errors));
            }

            if (response.GetValue("ERROR_DESCRIPTION", out string errorDescription))
            {
                Console.WriteLine("ErrorDescription: {0}", errorDescription);
            }
        }

        /// <summary>
        /// Updates the reference, amount or batch reference of a transaction. Prompts run in this
        /// order: reference, amount, then the yes/no batch question. Completion is reported later
        /// by the update-finished event.
        /// </summary>
        private void DoUpdateTransaction()
        {
            string reference = GetReference(false, "");
            string amount = GetAmount(false);

            ParameterSet parameterSet = new ParameterSet();

            if (ShouldUpdateBatchReference())
            {
                // Passing false makes the prompt read "Required", and the batch reference is added
                // even when left blank.
                string batchReference = GetBatchReference(false);
                parameterSet.Add("BATCH_REFERENCE", batchReference);
            }

            if (!string.IsNullOrEmpty(reference))
            {
                parameterSet.Add("REFERENCE", reference);
            }

            if (!string.IsNullOrEmpty(amount))
            {
                parameterSet.Add("AMOUNT", amount);
            }

            parameterSet.Add(GetExtraParams("UpdateTransactionParameters"));

            Response response = chipDnaClientLib.UpdateTransactionParameters(parameterSet);

            if (response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("UpdateTransaction Errors", errors));
            }
        }

        /// <summary>
        /// Sends ReleaseCard with only the configured extra parameters.
        /// </summary>
        private void PerformReleaseCard()
        {
            Response response = chipDnaClientLib.ReleaseCard(GetExtraParams("ReleaseCard"));

            if (response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("ReleaseCard Errors", errors));
            }
        }

        /// <summary>
        /// Terminates the current transaction. The reason and the display message are asked in that
        /// order, and each is sent only when typed.
        /// </summary>
        private void PerformTerminateTransaction()
        {
            string terminateReason = GetUserInput("\r\nPlease Enter Terminate Reason (Optional)");
            string terminateDisplayMessage = GetUserInput("\r\nPlease Enter Display Message (Optional)");

            ParameterSet parameterSet = new ParameterSet();

            if (!string.IsNullOrEmpty(terminateDisplayMessage))
            {
                parameterSet.Add("TERMINATE_DISPLAY_MESSAGE", terminateDisplayMessage);
            }

            if (!string.IsNullOrEmpty(terminateReason))
            {
                parameterSet.Add("TERMINATE_REASON", terminateReason);
            }

            parameterSet.Add(GetExtraParams("TerminateTransaction"));

            Response response = chipDnaClientLib.TerminateTransaction(parameterSet);
            if (response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("TerminateTransaction Errors", errors));
            }
        }

        /// <summary>
        /// Voids a transaction by reference with an optional reason. It then prints the result,
        /// receipt, errors and error description, each only when present in the response.
        /// </summary>
        private void PerformVoidTransaction()
        {
            string reference = GetReference(true, "");
            string voidReason = GetUserInput("\r\nPlease Enter Void Reason (Optional)");

            ParameterSet parameterSet = new ParameterSet();

            if (!string.IsNullOrEmpty(reference))
            {
                parameterSet.Add("REFERENCE", reference);
            }

            if (!string.IsNullOrEmpty(voidReason))
            {
                parameterSet.Add("VOID_REASON", voidReason);
            }

            parameterSet.Add(GetExtraParams("VoidTransaction"));

            Response response = chipDnaClientLib.VoidTransaction(parameterSet);

            if (response.GetValue("TRANSACTION_RESULT", out string transactionResult))
            {
                Console.WriteLine("Void Transaction Result: {0}", transactionResult);
            }

            if (response.GetValue("RECEIPT_DATA", out string receiptDataXml))
            {
                PrintReceiptData(ReceiptData.GetReceiptDataFromXml(receiptDataXml));
            }

            if (response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("VoidTransaction Errors", errors));
            }

            if (response.GetValue("ERROR_DESCRIPTION", out string errorDescription))
            {
                Console.WriteLine("ErrorDescription: {0}", errorDescription);
            }
        }

        /// <summary>
        /// Looks up a transaction by reference and prints every pair in the response. Only ERRORS
        /// goes through ErrorsString; every other key prints as "key value".
        /// </summary>
        private void PerformGetTransactionInformation()
        {
            string reference = GetReference(true, "");

            ParameterSet parameterSet = new ParameterSet();

            if (!string.IsNullOrEmpty(reference))
            {
                parameterSet.Add("REFERENCE", reference);
            }

            parameterSet.Add(GetExtraParams("GetTransactionInformation"));

            Response response = chipDnaClientLib.GetTransactionInformation(parameterSet);

            response.ToList()
                .ForEach(parameter =>
                {
                    if (parameter.Key == "ERRORS")
                    {
                        Console.WriteLine(ErrorsString("GetTransactionInformation Errors", parameter.Value));
                    }
                    else
                    {
                        Console.WriteLine("{0} {1}", parameter.Key, parameter.Value);
                    }
                });
        }

        /// <summary>
        /// Writes the prompt followed by a colon and returns the raw line with no trimming.
        /// Console.ReadLine returns null at end of input; most callers treat that like a blank
        /// answer through IsNullOrEmpty checks.
        /// </summary>
        private static string GetUserInput(string prompt)
        {
            Console.Write("\r\n{0}:", prompt);
            return Console.ReadLine();
        }

        /// <summary>
        /// Resumes a paused transaction when L is pressed. Force decline, amount, reference and
        /// batch reference are all optional. The batch reference is asked only after a yes to
        /// ShouldUpdateBatchReference, and is then added even if blank. When there are no errors,
        /// an empty line is printed.
        /// </summary>
        private void PerformContinueTransaction()
        {
            string forceDecline = GetUserInput("\r\nForce Decline [True,False] (Default=False)");

            ParameterSet parameterSet = new ParameterSet();

            if (!string.IsNullOrEmpty(forceDecline))
            {
                parameterSet.Add("FORCE_DECLINE", forceDecline);
            }

            string amount = GetAmount(false);
            string reference = GetReference(false, "");

            if (ShouldUpdateBatchReference())
            {
                string batchReference = GetBatchReference(false);
                parameterSet.Add("BATCH_REFERENCE", batchReference);
            }

            if (!string.IsNullOrEmpty(amount))
            {
                parameterSet.Add("AMOUNT", amount);
            }

            if (!string.IsNullOrEmpty(reference))
            {
                parameterSet.Add("REFERENCE", reference);
            }

            parameterSet.Add(GetExtraParams("ContinueTransaction"));

            Response response = chipDnaClientLib.ContinueTransaction(parameterSet);
            response.GetValue("ERRORS", out string errors);

            Console.WriteLine(!string.IsNullOrEmpty(errors)
                ? ErrorsString("ContinuePausedTransaction Errors", errors)
                : ""
            );
        }

        /// <summary>
        /// Answers a signature check when J is pressed. Extra parameters are read first, under the
        /// key "PerformContinueSignatureVerification", so any configured prompts appear before the
        /// verify question. A blank answer leaves SIGNATURE_VERIFICATION_RESULT out.
        /// </summary>
        private void PerformContinueSignatureVerification()
        {
            ParameterSet parameterSet = new ParameterSet();

            parameterSet.Add(GetExtraParams("PerformContinueSignatureVerification"));

            string signatureVerificationValue = GetUserInput("\r\nVerify Signature? [True,False]");

            if (!string.IsNullOrEmpty(signatureVerificationValue))
            {
                parameterSet.Add("SIGNATURE_VERIFICATION_RESULT", signatureVerificationValue);
            }

            Response response = chipDnaClientLib.ContinueSignatureVerification(parameterSet);
            if (response.ContainsKey("ERRORS") && response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("ContinueSignatureVerification Errors", errors));
            }
        }

        /// <summary>
        /// Starts a card read. The flag set here hides the menu until the card-details event clears
        /// it.
        /// </summary>
        private void PerformGetCardDetails()
        {
            ResetTransaction();
            getCardDetailsInProgress = true;

            Response response = chipDnaClientLib.GetCardDetails(GetExtraParams("GetCardDetails"));

            if (response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("GetCardDetails Errors", errors));
            }
        }

        /// <summary>
        /// Sends a custom command built only from the "CustomCommand" extra parameters, so the
        /// config file alone decides its contents.
        /// </summary>
        private void PerformCustomCommand()
        {
            ParameterSet parameterSet = new ParameterSet();

            parameterSet.Add(GetExtraParams("CustomCommand"));

            Response response = chipDnaClientLib.CustomCommand(parameterSet);
            if (response.ContainsKey("ERRORS") && response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("CustomCommand Errors", errors));
            }
        }

        /// <summary>
        /// Flips the flag and attaches or detaches the completion handler to match it. Output from
        /// a finished queue run appears only while the handler is attached.
        /// </summary>
        private void ToggleRequestQueueRunCompletedEvent()
        {
            requestQueueRunCompletedEventSubscribed = !requestQueueRunCompletedEventSubscribed;
            
            Console.WriteLine(
                $"{(requestQueueRunCompletedEventSubscribed ? "Subscribed to" : "Unsubscribed from")} the RequestQueueRunCompletedEvent."
            );

            if (requestQueueRunCompletedEventSubscribed)
                chipDnaClientLib.RequestQueueRunCompletedEvent += ChipDnaClientLibOnRequestQueueRunCompletedEvent;
            else
                chipDnaClientLib.RequestQueueRunCompletedEvent -= ChipDnaClientLibOnRequestQueueRunCompletedEvent;
        }

        /// <summary>
        /// Runs the stored request queue. A blank type sends no REQUEST_QUEUE_TYPE. The date prompt
        /// appears only when the typed type parses, ignoring case, as Failed or PendingAndFailed:
        /// "failed" asks for a date, while "Pending" or a blank answer does not.
        /// </summary>
        private void RunRequestQueue()
        {
            ParameterSet parameterSet = new ParameterSet();

            string requestQueueType = GetUserInput("\r\nRun failed transactions (Pending/Failed/PendingAndFailed)? Default=[Pending]");

            if (!string.IsNullOrEmpty(requestQueueType))
            {
                parameterSet.Add("REQUEST_QUEUE_TYPE", requestQueueType);
            }

            // Enum.TryParse fails on null or blank text, so those answers skip the date question.
            if (Enum.TryParse(requestQueueType, true, out RequestQueueTypes requestQueueTypeParsed))
            {
                if (new[] { RequestQueueTypes.Failed, RequestQueueTypes.PendingAndFailed }.Contains(requestQueueTypeParsed))
                {
                    string failedTransactionsFrom =
                        GetUserInput("\r\nFrom when should the failed transactions be run (yyyyMMddHHmmss)?");
                    // The date is sent as typed, even when blank; the prompt asks for the
                    // yyyyMMddHHmmss form.
                    parameterSet.Add("RUN_QUEUE_FAILED_TRANSACTIONS_FROM_DATE", failedTransactionsFrom);
                }
            }
            
            Response response = chipDnaClientLib.RunRequestQueue(parameterSet);
            
            response.ToList();
            
            if (response.GetValue("ERRORS", out string errors))
            {
                Console.WriteLine(ErrorsString("RunRequestQueue Errors", errors));
            }
        }

        private void ConnectAndConfigure()
        {
            // A null parameter set is passed rather than an empty one. Later results are printed
            // by the connect-and-configure and configuration-update handlers.
            Response response = chipDnaClientLib.ConnectAndConfigure(null);
            if (response.ContainsKey("ERRORS") && response.GetValue("ERRORS", out string errors))
                Console.WriteLine(ErrorsString("ConnectAndConfigure Errors", errors));
        }

        /// <summary>
        /// Opens a pass-through session. A blank device ID sends no PAYMENT_DEVICE_IDENTIFIER, and
        /// the session response is also printed by its own event handler.
        /// </summary>
        private void OpenPassThruSession()
        {
            string cardReaderIdentifier = GetUserInput("\r\nEnter payment device ID");

            ParameterSet parameterSet = new ParameterSet();
            if (!string.IsNullOrEmpty(cardReaderIdentifier))
                parameterSet.Add("PAYMENT_DEVICE_IDENTIFIER", cardReaderIdentifier);

            Response response = chipDnaClientLib.OpenPassThruSession(parameterSet);
            if (response.ContainsKey("ERRORS") && response.GetValue("ERRORS", out string errors))
                Console.WriteLine(ErrorsString("OpenPassThruSession Errors", errors));
        }

        /// <summary>
        /// Closes a pass-through session, taking the same optional device ID as opening.
        /// </summary>
        private void ClosePassThruSession()
        {
            string cardReaderIdentifier = GetUserInput("\r\nEnter payment device ID");

            ParameterSet parameterSet = new ParameterSet();
            if (!string.IsNullOrEmpty(cardReaderIdentifier))
                parameterSet.Add("PAYMENT_DEVICE_IDENTIFIER", cardReaderIdentifier);

            Response response = chipDnaClientLib.ClosePassThruSession(parameterSet);
            if (response.ContainsKey("ERRORS") && response.GetValue("ERRORS", out string errors))
                Console.WriteLine(ErrorsString("ClosePassThruSession Errors", errors));
        }

        /// <summary>
        /// Sends a raw device command entered as a hex string. Device ID and data are both
        /// optional; the reply is printed by the pass-through response handler.
        /// </summary>
        private void SendPassThruCommand()
        {
            string cardReaderIdentifier = GetUserInput("\r\nEnter payment device ID");
            ParameterSet parameterSet = new ParameterSet();
            if (!string.IsNullOrEmpty(cardReaderIdentifier))
                parameterSet.Add("PAYMENT_DEVICE_IDENTIFIER", cardReaderIdentifier);

            string data = GetUserInput("\r\nEnter command (hex string)");
            if (!string.IsNullOrEmpty(data))
                parameterSet.Add("DATA", data);

            Response response = chipDnaClientLib.SendPassThruCommand(parameterSet);
            if (response.ContainsKey("ERRORS") && response.GetValue("ERRORS", out string errors))
                Console.WriteLine(ErrorsString("SendPassThruCommand Errors", errors));
        }

        /// <summary>
        /// Platform line ending used to join the lines of a saved receipt; console output uses a
        /// literal CRLF instead.
        /// </summary>
        private string NewLine()
        {
            return Environment.NewLine;
        }

        /// <summary>
        /// Prints a receipt and optionally saves it. Entries are sorted by ascending Priority on a
        /// copy of the list; List.Sort is not stable, so entries of equal priority have no fixed
        /// order. Four merchant fields are overwritten by non-empty config values before output. A
        /// null receipt prints nothing.
        /// </summary>
        private void PrintReceiptData(ReceiptData receiptData)
        {
            if (receiptData == null)
                return;

            StringBuilder receiptDataOutput = new StringBuilder();
            receiptDataOutput.Append("Receipt Data:");

            List<ReceiptData.ReceiptEntry> sortedListOfReceiptEntries =
                new List<ReceiptData.ReceiptEntry>(receiptData.ReceiptEntries);
            // The comparer returns 1, -1 or 0; for example, priorities 3 and 1 give 1, so the
            // entry with priority 1 sorts first.
            sortedListOfReceiptEntries.Sort((entry1, entry2) => entry1.Priority > entry2.Priority ? 1 :
                entry1.Priority < entry2.Priority ? -1 :
                0
            );

            List<string> receiptInFileLines = new List<string>(sortedListOfReceiptEntries.Count);

            foreach (ReceiptData.ReceiptEntry entry in sortedListOfReceiptEntries)
            {
                // Add in custom text ...
                if (entry.ReceiptEntryId.Equals("MerchantStreetAddress") &&
                    !string.IsNullOrEmpty(settings.MerchantStreetAddress))
                {
                    // Assigning entry.Value changes the entry itself, so both the console text and
                    // the file text below show the config value.
                    entry.Value = settings.MerchantStreetAddress;
                }

                if (entry.ReceiptEntryId.Equals("MerchantCityStateZip") &&
                    !string.IsNullOrEmpty(settings.MerchantCityStateZip))
                {
                    entry.Value = settings.MerchantCityStateZip;
                }

                if (entry.ReceiptEntryId.Equals("MerchantPhoneNumber") &&
                    !string.IsNullOrEmpty(settings.MerchantPhoneNumber))
                {
                    entry.Value = settings.MerchantPhoneNumber;
                }

                if (entry.ReceiptEntryId.Equals("MerchandiseDescription") &&
                    !string.IsNullOrEmpty(settings.MerchandiseDescription))
                {
                    entry.Value = settings.MerchandiseDescription;
                }

                // The console line is "[Id - Type]" padded with dashes to 40 characters, then "=>
                // ", the label and ": " when a label exists, and the value.
                receiptDataOutput.AppendFormat("\t{0}=> {1}{2}\r\n",
                    $"[{entry.ReceiptEntryId} - {entry.ReceiptItemType}]".PadRight(40, '-'),
                    string.IsNullOrEmpty(entry.Label) ? "" : $"{entry.Label}: ", entry.Value);

                // The file form keeps only the label and the value, leaving out the id and type
                // shown on the console.
                string line = string.IsNullOrEmpty(entry.Label) ? string.Empty : entry.Label + ": ";
                receiptInFileLines.Add($"{line}{entry.Value}");

                if (entry.ReceiptEntryId.Equals("SignatureLineLabel", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A 30-underscore line follows the signature label entry, giving room to sign
                    // on a printed copy.
                    receiptInFileLines.Add(string.Empty.PadRight(30, '_'));
                }
            }

            // Saving happens before the console print, so the saved file's path appears above the
            // framed receipt.
            if (saveReceipt)
            {
                try
                {
                    // Save to file ...
                    string saveReceiptInDirectory = Path.Combine(Directory.GetCurrentDirectory(), @"Receipts\");
                    // The file name carries a timestamp to the second, and File.CreateText below
                    // replaces any existing file of that name.
                    string filename = $"ReceiptData.{DateTime.Now:yyyyMMddHHmmss}.txt";

                    if (!Directory.Exists(saveReceiptInDirectory))
                        Directory.CreateDirectory(saveReceiptInDirectory);

                    string saveTo = Path.Combine(saveReceiptInDirectory, Path.GetFileName(filename));

                    string contentsToWriteToFile = string.Join(NewLine(), receiptInFileLines.ToArray());
                    // The using block disposes the writer, which flushes the file before its path
                    // is printed.
                    using (StreamWriter file = File.CreateText(saveTo))
                    {
                        file.WriteLine(contentsToWriteToFile);
                    }

                    Console.WriteLine("Receipt File: {0}", saveTo);
                }
                catch (Exception e)
                {
                    // Save failures are wrapped and printed instead of thrown, so the receipt
                    // still reaches the console below.
                    PrintErrorEvent(new Exception("Error Writing Receipt to File.", e));
                }
            }

            // The frame is a line of 80 '=' characters, CRLF, the receipt text, CRLF, and another
            // line of 80 '='.
            Console.WriteLine("{0}{1}{2}{1}{0}",
                string.Empty.PadRight(80, '='),
                "\r\n",
                receiptDataOutput);
        }

        /// <summary>
        /// Asks for an amount in minor units, for example 250 for 2.50. The text is returned
        /// unchecked, and callers add it only when non-empty.
        /// </summary>
        private string GetAmount(bool isRequired)
        {
            return GetUserInput(
                $"\r\nPlease Enter Amount [eg 250 => £2.50] ({(isRequired ? "Required" : "Optional")})");
        }

        /// <summary>
        /// Returns true only for text that bool.TryParse accepts as true, such as "true" in any
        /// case. A blank answer or any other text gives false.
        /// </summary>
        private bool GetFirstStore()
        {
            string firstStoreInput =
                GetUserInput($"\r\nCredential On File First Store Transaction? [True,False] (Optional)");

            bool.TryParse(firstStoreInput, out bool res);

            return res;
        }

        /// <summary>
        /// Returns the raw reason, possibly blank or null, which StartTransaction adds as it is.
        /// </summary>
        private string GetFirstStoreReason()
        {
            return GetUserInput(
                $"\r\nCredential On File Transaction Reason? (Optional)");
        }

        /// <summary>
        /// Adds each comma-separated name the user types as a key whose value is the name itself.
        /// Empty pieces and names already present are skipped, and names are not trimmed:
        /// "CHIPDNA_STATUS, TMS_STATUS" adds "CHIPDNA_STATUS" and " TMS_STATUS". A blank answer
        /// adds nothing, which the prompt describes as returning all parameters.
        /// </summary>
        private ParameterSet GetRequestedParameterSet(ParameterSet parameterSet)
        {
            string requestedParameters = GetUserInput(
                $"\r\nPlease Enter Requested Parameters (Comma Separated) [eg CHIPDNA_STATUS,TMS_STATUS] (Default = Returns all parameters)");

            if (requestedParameters != null)
            {
                foreach (string requestedParameter in requestedParameters.Split(','))
                {
                    if (!parameterSet.ContainsKey(requestedParameter) && requestedParameter != "")
                        parameterSet.Add(requestedParameter, requestedParameter);
                }
            }

            return parameterSet;
        }

        /// <summary>
        /// Returns the raw answer; StartTransaction sends AMOUNT_TYPE only when it is non-empty.
        /// </summary>
        private string GetAmountType(bool isRequired)
        {
            return GetUserInput(
                $"\r\nActual or Estimated Amount? ({(isRequired ? "Required" : "Optional")}) [Actual]");
        }

        /// <summary>
        /// Gratuity and the close flag are asked only by ConfirmTransaction, which passes false, so
        /// their prompts read "Optional".
        /// </summary>
        private string GetGratuity(bool isRequired)
        {
            return GetUserInput(
                $"\r\nPlease Enter Gratuity [eg 250 => £2.50] ({(isRequired ? "Required" : "Optional")} - End Of Day tipping)");
        }

        private string GetCloseTransaction(bool isRequired)
        {
            return GetUserInput(
                $"\r\nClose Transaction [True,False] (Default = True) ({(isRequired ? "Required" : "Optional")} - End Of Day tipping)");
        }

        /// <summary>
        /// Wraps a non-empty default in brackets for a prompt: "Sale" becomes "[Sale]", and empty
        /// or null gives "".
        /// </summary>
        private string getDefaultInput(string defaultFormat)
        {
            return string.IsNullOrEmpty(defaultFormat) ? "" : $"[{defaultFormat}]";
        }

        /// <summary>
        /// Returns the typed type, else defaultType, else "". StartTransaction passes "Sale", so a
        /// blank answer gives "Sale".
        /// </summary>
        private string GetType(bool isRequired, string defaultType)
        {
            string transactionType = GetUserInput(
                $"\r\nPlease Enter Transaction Type ({(isRequired ? "Required" : "Optional")}) {getDefaultInput(defaultType)}");

            return string.IsNullOrEmpty(transactionType) ? string.IsNullOrEmpty(defaultType) ? "" : defaultType : transactionType;
        }
        
        /// <summary>
        /// Same fallback rule as GetType; StartTransaction passes "Default", so a blank answer
        /// gives "Default".
        /// </summary>
        private string GetTippingMethod(bool isRequired, string defaultMethod)
        {
            string tipMode = GetUserInput(
                $"\r\nPlease Enter Tipping Method ({(isRequired ? "Required" : "Optional")}) {getDefaultInput(defaultMethod)}");

            return string.IsNullOrEmpty(tipMode) ? string.IsNullOrEmpty(defaultMethod) ? "" : defaultMethod : tipMode;
        }

        /// <summary>
        /// Returns the typed reference, else defaultReference, else "". The isRequired flag only
        /// changes the prompt text; nothing here enforces it.
        /// </summary>
        private string GetReference(bool isRequired, string defaultReference)
        {
            string reference = GetUserInput(
                $"\r\nPlease Enter Reference ({(isRequired ? "Required" : "Optional")}) {getDefaultInput(defaultReference)}");

            if (string.IsNullOrEmpty(reference))
            {
                if (!string.IsNullOrEmpty(defaultReference))
                    reference = defaultReference;
                else
                    return "";
            }

            return reference;
        }

        /// <summary>
        /// True when the answer's first character is T or t, so "true", "T" and "tomorrow" all
        /// count. A blank answer gives false, and only the first character is examined.
        /// </summary>
        private static bool ShouldUpdateBatchReference()
        {
            string shouldUpdateBatchRefVal = GetUserInput("Update Batch Reference [True,False] (Default = False)");

            if (string.IsNullOrEmpty(shouldUpdateBatchRefVal))
                return false;

            return shouldUpdateBatchRefVal.Substring(0, 1).ToUpper()
                .Equals("T", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Despite the parameter name, true shows "Optional" and false shows "Required".
        /// StartTransaction passes true; the update and continue paths pass false.
        /// </summary>
        private static string GetBatchReference(bool displayOptional)
        {
            return GetUserInput(
                $"\r\nPlease Enter Batch Reference ({(displayOptional ? "Optional" : "Required")})");
        }

        /// <summary>
        /// Handles a voice-referral event by finding VOICE_REFERRAL_VERIFICATION_SOURCE. Only when
        /// it equals "Pos", matched case-sensitively, does it print the parameters with a prompt to
        /// press F and set voiceReferralRequired. Any other source, or none, produces no output.
        /// </summary>
        private void ChipDnaClientLibOnVoiceReferral(object sender, EventParameters voiceReferralEventArgs)
        {
            string voiceReferralVerificationSource = "";

            foreach (Parameter parameter in voiceReferralEventArgs.ToList())
            {
                if ("VOICE_REFERRAL_VERIFICATION_SOURCE".Equals(parameter.Key))
                {
                    try
                    {
                        voiceReferralVerificationSource = parameter.Value;
                    }
                    catch (Exception e)
                    {
                        PrintErrorEvent(new Exception("Error Parsing Voice Referral Source.", e));
                    }
                }
            }

            if (voiceReferralVerificationSource.Equals("Pos"))
            {
                Console.WriteLine(
                    "Voice Referral Event Parameters: {0}{1} *Waiting For Voice Referral Continue Command --> Press 'F' To Continue*",
                    voiceReferralEventArgs, "\r\n");

                voiceReferralRequired = true;
            }
        }

        /// <summary>
        /// Handles a deferred-authorization event. PIN_BLOCK_PRESENT is parsed as a boolean only to
        /// report a malformed value; the parsed result is discarded. The parameters and a prompt to
        /// press D are always printed, and the request flag is set.
        /// </summary>
        private void ChipDnaClientLibOnDeferredAuthorization(object sender,
            EventParameters deferredAuthorizationEventArgs)
        {
            foreach (Parameter parameter in deferredAuthorizationEventArgs.ToList())
            {
                if ("PIN_BLOCK_PRESENT".Equals(parameter.Key))
                {
                    try
                    {
                        bool.Parse(parameter.Value);
                    }
                    catch (Exception e)
                    {
                        PrintErrorEvent(new Exception("Error Parsing Pin Block Present.", e));
                    }
                }
            }

            Console.WriteLine(
                "Deferred Authorization Event Parameters: {0}{1} *Waiting for Deferred Authorization Continue Command --> Press 'D' To Continue*",
                deferredAuthorizationEventArgs, "\r\n");

            deferredAuthorizationRequested = true;
        }

        /// <summary>
        /// Handles the end of a transaction. It logs every parameter except the receipt, notes when
        /// signature verification is required, and prints any error description and the receipt. It
        /// then resets all flags and reprints the menu, which ends the wait begun by P. With null
        /// arguments, only the reset and the menu happen.
        /// </summary>
        private void ChipDnaClientLibOnTransactionFinished(object sender, EventParameters transactionFinishedEventArgs)
        {
            StringBuilder ret = new StringBuilder();
            ret.Append("Transaction Finished Event Parameters: ");

            string reference = null;
            bool signatureVerificationRequired = false;
            
            if (transactionFinishedEventArgs != null)
            {
                ExtractParametersForLogging(transactionFinishedEventArgs, out var builder, out var receiptData);
                
                ret.Append(builder);

                if (transactionFinishedEventArgs.GetValue("SIGNATURE_VERIFICATION_REQUIRED", out string signatureVerificationRequiredValue))
                {
                    try
                    {
                        // Convert.ToBoolean accepts "True" or "False" in any case and returns
                        // false for null. Other text throws FormatException, which is caught below
                        // so the handler carries on.
                        signatureVerificationRequired = Convert.ToBoolean(signatureVerificationRequiredValue);
                    }
                    catch (FormatException)
                    {
                        Console.WriteLine("Formating Error With Signature Required");
                    }
                }

                // If REFERENCE is missing, reference stays null and the signature line prints it
                // as empty.
                if (transactionFinishedEventArgs.GetValue("REFERENCE", out string reference1))
                {
                    reference = reference1;
                }

                Console.WriteLine(ret);

                if (signatureVerificationRequired)
                {
                    Console.WriteLine("\n  Signature Verification Required For [ref={0}]\n", reference);
                }

                if (transactionFinishedEventArgs.GetValue("ERROR_DESCRIPTION", out string description))
                {
                    Console.WriteLine("ErrorDescription: {0}", description);
                }

                PrintReceiptData(receiptData);
            }

            ResetTransaction();
            PrintConsoleCommands();
        }

        /// <summary>
        /// Logs the same way as the finished handler but leaves state untouched, ending with a
        /// prompt to press J. When no log text results, which also happens when RECEIPT_DATA is the
        /// only parameter, a placeholder is printed instead.
        /// </summary>
        private void ChipDnaClientLibOnSignatureVerificationRequested(object sender,
            EventParameters signatureVerificationRequestedEventArgs)
        {
            StringBuilder ret = new StringBuilder();
            ret.Append("Signature Verification Requested Event Parameters: ");

            string reference = null;
            bool signatureVerificationRequired = false;
            
            if (signatureVerificationRequestedEventArgs != null)
            {
                ExtractParametersForLogging(signatureVerificationRequestedEventArgs, out var builder, out var receiptData);
                
                if (builder.Length == 0)
                    ret.Append("[There are no set parameters for this event]");
                else
                    ret.Append(builder);

                if (signatureVerificationRequestedEventArgs.GetValue("SIGNATURE_VERIFICATION_REQUIRED", out string signatureVerificationRequiredValue))
                {
                    try
                    {
                        signatureVerificationRequired = Convert.ToBoolean(signatureVerificationRequiredValue);
                    }
                    catch (FormatException)
                    {
                        Console.WriteLine("Formating Error With Signature Required");
                    }
                }

                if (signatureVerificationRequestedEventArgs.GetValue("REFERENCE", out string reference1))
                {
                    reference = reference1;
                }

                Console.WriteLine(ret);

                if (signatureVerificationRequired)
                {
                    Console.WriteLine("\n  Signature Verification Required For [ref={0}]\n", reference);
                }

                if (signatureVerificationRequestedEventArgs.GetValue("ERROR_DESCRIPTION", out string description))
                {
                    Console.WriteLine("ErrorDescription: {0}", description);
                }

                PrintReceiptData(receiptData);

                Console.WriteLine("*Waiting for Continue Signature Verification Command --> Press 'J' To Continue*");
            }
        }

        /// <summary>
        /// Prints the pause parameters with a prompt to press L. No flags change, so the menu stays
        /// hidden while the transaction remains in progress.
        /// </summary>
        private void ChipDnaClientLibOnTransactionPause(object sender, EventParameters transactionPauseEventArgs)
        {
            Console.WriteLine(
                "Transaction Pause Event Parameters: {0}{1} *Waiting For Continue Command --> Press 'L' To Continue*",
                transactionPauseEventArgs, "\n");
        }

        private void ChipDnaClientLibOnTransactionUpdate(object sender, EventParameters transactionUpdateEventArgs)
        {
            Console.WriteLine("Transaction Update Event Parameters: {0}", transactionUpdateEventArgs);
        }

        private void ChipDnaClientLibOnCardNotification(object sender, EventParameters cardNotificationEventArgs)
        {
            Console.WriteLine("Card Notification Event Parameters: {0}", cardNotificationEventArgs);
        }

        /// <summary>
        /// Prints each card-details parameter as [key, value], expanding the CARD_HASH_COLLECTION
        /// XML into its hashes. It then clears getCardDetailsInProgress and reprints the menu,
        /// ending the wait begun by G.
        /// </summary>
        private void ChipDnaClientLibOnCardDetails(object sender, EventParameters cardDetailsEventArgs)
        {
            StringBuilder ret = new StringBuilder();
            foreach (Parameter parameter in cardDetailsEventArgs.ToList())
            {
                string formattedParameter = parameter.Key.Equals("CARD_HASH_COLLECTION")
                    ? FormatCardHashCollection(CardHash.ParseCardHashFromXml(parameter.Value))
                    : parameter.Value;

                ret.Append(string.Format("[{0}, {1}]", parameter.Key, formattedParameter));
            }

            Console.WriteLine("Card Details Event Parameters: {0}", ret);

            getCardDetailsInProgress = false;
            PrintConsoleCommands();
        }

        private void ChipDnaClientLibOnUpdateTransactionParametersFinishedEvent(object sender,
            EventParameters updateTransactionUpdateFinishedEvent)
        {
            Console.WriteLine("Update Transaction Parameters Finished Event: {0}", updateTransactionUpdateFinishedEvent);
        }

        /// <summary>
        /// Prints each availability parameter. A non-empty AVAILABILITY_ERROR_INFORMATION value is
        /// parsed into a list whose items are appended inside one bracket; other parameters print
        /// through their own ToString.
        /// </summary>
        private void ChipDnaClientLibOnPaymentDeviceAvailabilityChangeEvent(object sender,
            EventParameters connectionEventArgs)
        {
            var eventParameters = connectionEventArgs.ToList();

            var stringBuilder = new StringBuilder();

            eventParameters.ForEach(param =>
            {
                if (param.Key.Equals("AVAILABILITY_ERROR_INFORMATION", StringComparison.InvariantCultureIgnoreCase) &&
                    !string.IsNullOrEmpty(param.Value))
                {
                    var list = ChipDnaStatus.ParseFromAvailabilityErrorInformation(param.Value);

                    stringBuilder.Append(string.Format("[{0}, ", param.Key));

                    foreach (var paymentDeviceAvailabilityErrorInformation in list)
                    {
                        stringBuilder.Append(paymentDeviceAvailabilityErrorInformation);
                    }

                    stringBuilder.Append("]");
                }
                else
                {
                    stringBuilder.Append(string.Format("[{0}]", param.ToString()));
                }
            });

            Console.WriteLine("{0}: {1}", "Payment Device Availability Change Event", stringBuilder);
        }

        private void ChipDnaClientLibOnTmsUpdateEvent(object sender, EventParameters tmsUpdateEventParameters)
        {
            Console.WriteLine("Tms Update Event Parameters: {0}", tmsUpdateEventParameters);
        }

        private void ChipDnaClientLibOnPassThruResponseEvent(object sender, EventParameters passThruResponseEventParameters)
        {
            Console.WriteLine("Pass Thru Response Event Parameters: {0}", passThruResponseEventParameters);
        }

        private void ChipDnaClientLibOnOpenPassThruSessionResponseEvent(object sender,
            EventParameters openPassThruSessionResponseEventParameters)
        {
            Console.WriteLine("Open Pass Thru Session Response Event Parameters: {0}",
                openPassThruSessionResponseEventParameters);
        }

        private void ChipDnaClientLibOnDccRateInformationEvent(object sender,
            EventParameters dccRateInformationEventParameters)
        {
            Console.WriteLine("Dcc Rate Information Event Parameters: {0}",
                dccRateInformationEventParameters);
        }

        /// <summary>
        /// Library errors go to the same printer as command exceptions, so verbose mode applies to
        /// both.
        /// </summary>
        private void ChipDnaClientLibOnErrorEvent(object sender, ClientHelperErrorEventArgs errorEventArgs)
        {
            PrintErrorEvent(errorEventArgs.RaisedException);
        }

        private void ChipDnaClientLibOnConnectAndConfigureEvent(object sender, EventParameters connectAndConfigureEventParameters)
        {
            Console.WriteLine("Connect And Configure Event Parameters: {0}", connectAndConfigureEventParameters);
        }

        private void ChipDnaClientLibOnConfigurationUpdateEvent(object sender, EventParameters configurationUpdateEventParameters)
        {
            Console.WriteLine("Configuration Update Event Parameters: {0}", configurationUpdateEventParameters);
        }

        /// <summary>
        /// Runs only while Y has attached it; parses the queue-run parameters and prints the
        /// summary.
        /// </summary>
        private void ChipDnaClientLibOnRequestQueueRunCompletedEvent(object sender,
            EventParameters requestQueueRunCompletedEventParameters)
        {
            Console.WriteLine(RequestQueueRunCompletedObject.ParseFromResponse(requestQueueRunCompletedEventParameters).ToString());
        }

        /// <summary>
        /// Joins the hashes' ToString outputs with no separator between them.
        /// </summary>
        private string FormatCardHashCollection(List<CardHash> cardHashes)
        {
            StringBuilder stringBuilder = new StringBuilder();

            cardHashes.ForEach(hash => { stringBuilder.Append(hash); });

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Splits event parameters into log text and a receipt. RECEIPT_DATA is parsed into
        /// receiptData and kept out of the text; if it appears more than once, the last one wins.
        /// Every other parameter is appended as " [key=value] ", with CARD_HASH_COLLECTION
        /// expanded. When the key is absent, receiptData stays null, which PrintReceiptData treats
        /// as nothing to print.
        /// </summary>
        private void ExtractParametersForLogging(EventParameters eventParameter, out StringBuilder strBuilder, out ReceiptData receiptData)
        {
            strBuilder = new StringBuilder();
            receiptData = null;

            foreach (Parameter parameter in eventParameter.ToList())
            {
                if (parameter.Key.Equals("RECEIPT_DATA"))
                {
                    receiptData = ReceiptData.GetReceiptDataFromXml(parameter.Value);

                    continue;
                }

                // if we have the key for the card hash collection, we need to decode the parameters:
                string formattedParameter = parameter.Key.Equals("CARD_HASH_COLLECTION")
                    ? FormatCardHashCollection(CardHash.ParseCardHashFromXml(parameter.Value))
                    : parameter.Value;

                strBuilder.AppendFormat(" [{0}={1}] ", parameter.Key,
                    formattedParameter);
            }
        }
    }
}

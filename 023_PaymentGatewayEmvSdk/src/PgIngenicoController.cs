/*
 * Puts a PaymentGatewayIngenicoDeviceCom library behind an abstract base class. The constructor
 * subscribes this class's abstract and virtual handlers to the library's events, so card reads,
 * auth requests, cancels and signatures reach a subclass as method calls. Most public methods pass
 * commands such as the amount, auth results and signature requests straight to the library.
 * OpenTerm initializes, sets the port, connects, checks compatibility, applies any pending option
 * changes and puts the terminal online. Each toggle method only records a pending option and, if
 * the terminal is online, closes and reopens it on the remembered port so that OpenTerm applies
 * the change.
 */
namespace PaymentGateway.EmvSdk
{
    using PaymentGateway.EmvSdk.Properties;
    using RBA_SDK;
    using System;
    using System.Collections.Generic;

    public abstract class PgIngenicoController
    {
        protected decimal currentTransAmount;
        protected string currentTransDescription;
        protected string currentTransEncryptedKsn;
        protected string currentTransEncryptedTrack2;
        protected bool currentTransSuccessfull;
        protected string expectedCCNumber = "";
        /// <summary>
        /// Bound in the constructor to CallPinPadLogger and CallTraceLogger, then handed to
        /// InitializeDevice by OpenTerm, so device log text reaches subclass overrides.
        /// </summary>
        protected LogHandler pinpadLogger;
        /// <summary>
        /// Created once in the constructor; every event subscription and every command in this
        /// class goes through this one instance.
        /// </summary>
        protected PaymentGatewayIngenicoDeviceCom PgComLibrary;
        protected string currentTransactionId = "";
        /// <summary>
        /// Set by OpenTerm only after Connect succeeds and the compatibility check passes, whatever
        /// SetTerminalOnline then returns. ResetTermIfOnline reopens on this port.
        /// </summary>
        protected string comPortInUse = "";
        protected string myPort = "";
        protected LogHandler traceLogger;
        private bool bDeviceConnected;
        /// <summary>
        /// Pending option changes. The default OptNone leaves the device setting alone, while OptOn
        /// and OptOff are applied on the next successful OpenTerm.
        /// </summary>
        private optState optChangeEmvEntry;
        private optState optChangeKeyedEntry;
        private optState optChangeNfcEntry;
        private optState optChangePinBypass;
        /// <summary>
        /// Unlike the other four options, this one is not reset to OptNone after OpenTerm, so its
        /// value is applied again on every later open.
        /// </summary>
        private optState optChangeSignature;

        /// <summary>
        /// Subscriptions are made once per instance, against the library this instance creates, so
        /// each controller hears only its own device's events.
        /// </summary>
        public PgIngenicoController()
        {
            this.PgComLibrary = new PaymentGatewayIngenicoDeviceCom();
            this.pinpadLogger = new LogHandler(this.CallPinPadLogger);
            this.traceLogger = new LogHandler(this.CallTraceLogger);
            this.PgComLibrary.emvCardRead += this.EmvCardRead;
            this.PgComLibrary.emvAuthRequested += this.EmvAuthRequested;
            // The event passes a reason and an original transaction id; the lambda drops the id
            // and forwards only the reason.
            this.PgComLibrary.voidTransactionRequested += (reason, originalTransId) => this.VoidTransactionRequested(reason);
            this.PgComLibrary.updateTransactionRequested += this.UpdateTransactionRequested;
            this.PgComLibrary.emvCardInserted += this.EmvCardInserted;
            this.PgComLibrary.emvCardRemoved += this.EmvCardRemoved;
            this.PgComLibrary.swipedAuthRequested += this.SwipedAuthRequested;
            this.PgComLibrary.unencryptedSwipedAuthRequested += this.UnencryptedSwipedAuthRequested;
            this.PgComLibrary.keyedAuthRequested += this.KeyedAuthRequested;
            this.PgComLibrary.unencryptedKeyedAuthRequested += this.UnencryptedKeyedAuthRequested;
            this.PgComLibrary.NfcMsdAuthRequested += this.NfcMsdAuthRequested;
            this.PgComLibrary.unencryptedNfcMsdAuthRequested += this.UnencryptedNfcMsdAuthRequested;
            this.PgComLibrary.cardWaitingOnAmount += this.CardWaitingOnAmount;
            this.PgComLibrary.transactionCancelled += this.TransactionCancelled;
            this.PgComLibrary.amountRejected += this.AmountRejected;
            this.PgComLibrary.transactionDeclinedByChipPriorToAuthRequest += this.TransactionDeclinedByChipPriorToAuthRequest;
            this.PgComLibrary.transactionApprovedByChipPostAuthRequest += this.TransactionApprovedByChipPostAuthRequest;
            this.PgComLibrary.emvCardReadError += this.EmvCardReadError;
            this.PgComLibrary.emvFallBackToMsr += this.EmvFallBackToMsr;
            this.PgComLibrary.emvCardSwipeBlocked += this.EmvCardSwipeBlocked;
            this.PgComLibrary.emvUnencryptedAuthRequested += this.EmvUnencryptedAuthRequested;
            this.PgComLibrary.signatureCaptured += this.SignatureCaptured;
        }

        /// <summary>
        /// Abstract handlers must be supplied by a subclass; each one runs when the library raises
        /// the event it was subscribed to in the constructor.
        /// </summary>
        protected abstract void AmountRejected();
        protected abstract void CardWaitingOnAmount();
        /// <summary>
        /// Makes the same library call as SleepTerm; ResetTermIfOnline calls it before reopening
        /// the terminal.
        /// </summary>
        public void CloseTerm()
        {
            this.PgComLibrary.SleepTerm();
        }

        /// <summary>
        /// Empty virtual handlers let a subclass override only the card notifications it needs.
        /// </summary>
        protected virtual void EmvCardInserted()
        {
        }

        protected virtual void EmvCardRead(string maskedCCNumber, string ccExp, string firstName, string lastName)
        {
        }

        protected virtual void EmvCardReadError(int numberRetriesLeft)
        {
        }

        protected virtual void EmvCardRemoved()
        {
        }

        protected virtual void EmvCardSwipeBlocked()
        {
        }

        protected virtual void EmvFallBackToMsr()
        {
        }

        protected abstract void EmvAuthRequested(string encryptedTrack2, string encryptedKsn, string verificationMethod, string entryMode, string emvTags, string pinBlockWKsn);
        protected abstract void EmvUnencryptedAuthRequested(string track1, string track2, string verificationMethod, string entryMode, string emvTags, string pinBlockWKsn);
        protected abstract void TransactionApprovedByChipPostAuthRequest();
        protected abstract void TransactionCancelled();
        protected abstract void TransactionDeclinedByChipPriorToAuthRequest();
        public bool IsDeviceCapableOfElectronicSignature()
        {
            return this.PgComLibrary.IsDeviceCapableOfElectronicSignature();
        }

        public bool IsDeviceConfiguredToCaptureElectronicSignature()
        {
            return this.PgComLibrary.IsDeviceConfiguredToCaptureElectronicSignature();
        }

        protected abstract void KeyedAuthRequested(string encryptedTrack1, string encryptedTrack2, string encryptedKsn, string maskedTrack1, string maskedTrack2);
        protected abstract void UnencryptedKeyedAuthRequested(string ccNumber, string ccExp, string cvv);
        protected abstract void NfcMsdAuthRequested(string encryptedTrack1, string encryptedTrack2, string encryptedKsn, string maskedTrack1, string maskedTrack2);
        protected abstract void UnencryptedNfcMsdAuthRequested(string track1, string track2);
        /// <summary>
        /// Returns false if InitializeDevice fails, if Connect fails, or if the device is
        /// incompatible and ignoreConfigProblems is false; otherwise it returns the result of
        /// SetTerminalOnline.
        /// </summary>
        public bool OpenTerm(string comPort, bool ignoreConfigProblems = false)
        {
            bool flag;
            if (this.PgComLibrary.InitializeDevice(this.traceLogger, this.pinpadLogger) == ERROR_ID.RESULT_SUCCESS)
            {
                // Fixed serial settings: 0x1c200 is 115200, with 8 data bits and 1 stop bit, and
                // parity and flow both 0.
                uint portSpeed = 0x1c200;
                uint portDataBits = 8;
                uint portParity = 0;
                uint portStopBits = 1;
                uint portFlow = 0;
                this.PgComLibrary.SetComPortInfo(comPort, portSpeed, portDataBits, portParity, portStopBits, portFlow);
                flag = this.PgComLibrary.Connect();
                if (flag)
                {
                    // An early return here leaves the pending options neither applied nor cleared
                    // and leaves comPortInUse unchanged, so the next OpenTerm tries them again.
                    if (!ignoreConfigProblems && !this.PgComLibrary.IsDeviceCompatible())
                    {
                        return false;
                    }
                    // Each option calls the library only when it is OptOn or OptOff; OptNone makes
                    // no call.
                    if (this.optChangeEmvEntry == optState.OptOn)
                    {
                        this.PgComLibrary.EnableEmvContactEntryType();
                    }
                    else if (this.optChangeEmvEntry == optState.OptOff)
                    {
                        this.PgComLibrary.DisableEmvContactEntryType();
                    }
                    if (this.optChangePinBypass == optState.OptOn)
                    {
                        this.PgComLibrary.SetPinBypassOn();
                    }
                    else if (this.optChangePinBypass == optState.OptOff)
                    {
                        this.PgComLibrary.SetPinBypassOff();
                    }
                    if (this.optChangeKeyedEntry == optState.OptOn)
                    {
                        this.PgComLibrary.EnableKeyEntryType(true);
                    }
                    else if (this.optChangeKeyedEntry == optState.OptOff)
                    {
                        this.PgComLibrary.DisableKeyEntryType();
                    }
                    if (this.optChangeNfcEntry == optState.OptOn)
                    {
                        this.PgComLibrary.EnableNfcEntryType();
                    }
                    else if (this.optChangeNfcEntry == optState.OptOff)
                    {
                        this.PgComLibrary.DisableNfcEntryType();
                    }
                    // The signature option is sent only to devices that report the capability. On
                    // other devices the pending value is kept but has no effect.
                    if (this.IsDeviceCapableOfElectronicSignature())
                    {
                        if (this.optChangeSignature == optState.OptOn)
                        {
                            this.PgComLibrary.EnableSignatureOnDevice();
                        }
                        else if (this.optChangeSignature == optState.OptOff)
                        {
                            this.PgComLibrary.DisableSignatureOnDevice();
                        }
                    }
                    // Clearing the options after applying them stops a later reopen from sending
                    // these four changes again.
                    this.optChangePinBypass = optState.OptNone;
                    this.optChangeKeyedEntry = optState.OptNone;
                    this.optChangeNfcEntry = optState.OptNone;
                    this.optChangeEmvEntry = optState.OptNone;
                    // From here the flag reflects SetTerminalOnline rather than Connect; the port
                    // on the next line is recorded even if going online fails.
                    flag = this.PgComLibrary.SetTerminalOnline();
                    this.comPortInUse = comPort;
                }
            }
            else
            {
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// Splits text of the form key:value;key:value into a dictionary, so "A:1;B:2" gives A→1
        /// and B→2. Null or empty input gives an empty dictionary, and blank segments are skipped.
        /// Keys and values are not trimmed, so " A:1" has the key " A". A segment without ':'
        /// throws IndexOutOfRangeException, a repeated key makes Add throw ArgumentException, and
        /// any text after a second ':' is dropped.
        /// </summary>
        private Dictionary<string, string> ParseEmvTags(string emvAuthResponsedata)
        {
            char[] separator = new char[] { ';' };
            char[] tagValueSeparator = new char[] { ':' };
            Dictionary<string, string> tags = new Dictionary<string, string>();
            if ((emvAuthResponsedata != null) && (emvAuthResponsedata.Length > 0))
            {
                foreach (string str in emvAuthResponsedata.Split(separator))
                {
                    if (str.Trim().Length > 0)
                    {
                        tags.Add(str.Split(tagValueSeparator)[0], str.Split(tagValueSeparator)[1]);
                    }
                }
            }
            return tags;
        }

        public bool PutFile(string fileName)
        {
            return this.PgComLibrary.PutFile(fileName);
        }

        public void RequestSignature()
        {
            this.PgComLibrary.RequestSignature();
        }

        /// <summary>
        /// Parses the gateway tag string with ParseEmvTags, which throws on malformed input, and
        /// sends it as an EMV auth response with the transaction id and navigateToSignature set to
        /// 1.
        /// </summary>
        public void SendAuthApproved(string transactionId, string authCode, string emvTagsFromGateway)
        {
            Dictionary<string, string> emvTags = this.ParseEmvTags(emvTagsFromGateway);
            byte navigateToSignature = 1;
            this.PgComLibrary.SendEmvAuthResponse(emvTags, navigateToSignature, transactionId);
        }

        /// <summary>
        /// This overload takes no tags and goes to the library's plain approval call instead of the
        /// EMV response call.
        /// </summary>
        public void SendAuthApproved(string transactionId, string authCode)
        {
            this.PgComLibrary.SendAuthApproved(transactionId, authCode);
        }

        /// <summary>
        /// Can be called with no arguments: null tags parse to an empty dictionary, and the
        /// response code sent is always "05".
        /// </summary>
        public void SendAuthDeclined(string transactionId = "", string emvTagsFromGateway = null)
        {
            Dictionary<string, string> emvTags = this.ParseEmvTags(emvTagsFromGateway);
            string responseCode = "05";
            this.PgComLibrary.SendAuthDeclined(transactionId, emvTags, responseCode);
        }

        public void SendAuthErrored(string transactionId = "", bool online = true)
        {
            this.PgComLibrary.SendAuthErrored(transactionId, online);
        }

        protected abstract void SignatureCaptured(string Signature);
        /// <summary>
        /// Acts only when the library reports Online, so a toggle made while the terminal is not
        /// online just waits for the next OpenTerm. The reopen uses comPortInUse with
        /// ignoreConfigProblems false, and its result is discarded.
        /// </summary>
        private void ResetTermIfOnline()
        {
            if (this.PgComLibrary.GetCommState() == TermState.Online)
            {
                this.CloseTerm();
                this.OpenTerm(this.comPortInUse, false);
            }
        }

        /// <summary>
        /// Virtual, so a subclass can act on the amount text before it is forwarded unchanged.
        /// </summary>
        public virtual void SetAmount(string amount)
        {
            this.PgComLibrary.SetAmount(amount);
        }

        public void SleepTerm()
        {
            this.PgComLibrary.SleepTerm();
        }

        public void StartNewTrans()
        {
            this.PgComLibrary.StartNewTrans();
        }

        public bool CancelTransactionBeforeAuth()
        {
            return this.PgComLibrary.CancelTransactionBeforeAuth();
        }

        /// <summary>
        /// Records the pending choice and then lets ResetTermIfOnline apply it; every toggle below
        /// follows this pattern.
        /// </summary>
        public void TurnEmvEntryModeOff()
        {
            this.optChangeEmvEntry = optState.OptOff;
            this.ResetTermIfOnline();
        }

        public void TurnEmvEntryModeOn()
        {
            this.optChangeEmvEntry = optState.OptOn;
            this.ResetTermIfOnline();
        }

        public void TurnKeyedEntryModeOff()
        {
            this.optChangeKeyedEntry = optState.OptOff;
            this.ResetTermIfOnline();
        }

        public void TurnKeyedEntryModeOn()
        {
            this.optChangeKeyedEntry = optState.OptOn;
            this.ResetTermIfOnline();
        }

        public void TurnNfcEntryModeOff()
        {
            this.optChangeNfcEntry = optState.OptOff;
            this.ResetTermIfOnline();
        }

        public void TurnNfcEntryModeOn()
        {
            this.optChangeNfcEntry = optState.OptOn;
            this.ResetTermIfOnline();
        }

        public void TurnPinBypassOff()
        {
            this.optChangePinBypass = optState.OptOff;
            this.ResetTermIfOnline();
        }

        public void TurnPinBypassOn()
        {
            this.optChangePinBypass = optState.OptOn;
            this.ResetTermIfOnline();
        }

        public void TurnSignatureCaptureOff()
        {
            this.optChangeSignature = optState.OptOff;
            this.ResetTermIfOnline();
        }

        public void TurnSignatureCaptureOn()
        {
            this.optChangeSignature = optState.OptOn;
            this.ResetTermIfOnline();
        }

        /// <summary>
        /// Receive device log text through the delegates built in the constructor; both do nothing
        /// unless a subclass overrides them.
        /// </summary>
        protected virtual void CallPinPadLogger(string msg)
        {
        }

        protected virtual void CallTraceLogger(string msg)
        {
        }

        /// <summary>
        /// Reached through the constructor's lambda, so only the reason arrives here.
        /// </summary>
        protected abstract void VoidTransactionRequested(string voidReason);
        protected abstract void SwipedAuthRequested(string encryptedTrack1, string encryptedTrack2, string encryptedKsn, string maskedTrack1, string maskedTrack2, string entryMode);
        protected abstract void UnencryptedSwipedAuthRequested(string track1, string track2, string entryMode);
        protected abstract void UpdateTransactionRequested(string emvConrfirmTags = "", string signature = "");

        /// <summary>
        /// OptNone is 0, so it is the default value of every option field and means no change is
        /// pending.
        /// </summary>
        private enum optState
        {
            OptNone,
            OptOff,
            OptOn
        }
    }
}

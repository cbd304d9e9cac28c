/*
 * Drives an Ingenico pin pad through the RBA SDK for card payments. It reads and writes terminal
 * configuration entries with messages 60 and 61, and it moves the connection state in comState
 * through InitializeDevice, SetComPortInfo, Connect and SetTerminalOnline, which must be called in
 * that order. During a sale the host posts a payment type and an amount. The terminal answers with
 * unsolicited messages that PinpadHandler sends on to handlers, which parse track data or EMV tags
 * and raise events so the host can authorize with the gateway. The host then replies through
 * SendEmvAuthResponse, SendAuthApproved, SendAuthDeclined or SendAuthErrored. The per-transaction
 * fields are shared between host calls and those callbacks, and ResetTransaction clears them.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using RBA_SDK;
using System.Linq;
using System.Threading;

namespace PaymentGateway.EmvSdk
{
    public class PaymentGatewayIngenicoDeviceCom
    {
        //some local vars set by methods
        protected int comState;
        /// <summary>
        /// Filled by SetComPortInfo and handed to RBA_API.Connect, which reads it only when
        /// comState is COM_SETUP.
        /// </summary>
        protected SETTINGS_COMMUNICATION CommSet;
        protected TransEntryMode entryMode;
        protected string transactionIdInProgress;
        /// <summary>
        /// Cached card data for the current EMV transaction: HandleEMVCardRead fills these,
        /// HandleEMVAuthRequest sends them out in the auth event, and ResetTransaction empties
        /// them.
        /// </summary>
        protected string track2Data;
        protected string Ksn;
        protected string track1Data;
        protected string CVM;

        private LogHandler pinpadLogger;
        /// <summary>
        /// Tracks how far the current transaction has got. CancelTransactionBeforeAuth and
        /// HandleDeviceReset use it to decide whether a cancel is still allowed or should be
        /// reported.
        /// </summary>
        protected TransProgress curTransProgress;
        /// <summary>
        /// Shared wrapper from getWrapperInstance. Each SetParam/ProcessMessage/GetParam sequence
        /// on it is one request and response, so these sequences must not interleave.
        /// </summary>
        private IngenicoRBASDKWrapper myIngenicoRBAWrapper;

        /// <summary>
        /// EmvContact is set when a chip card is read or inserted. The other values come from the
        /// data-source letter in HandleNonEMVAuthRequest, and ProcessNonEmvTrans picks the auth
        /// event from them.
        /// </summary>
        protected enum TransEntryMode { Unknown, Keyed, Swiped, NfcMsd, NfcEmv, EmvContact }
        /// <summary>
        /// The values assigned in this class move in this order: Started (StartNewTrans),
        /// WaitingForAmountConfirm (SetAmount), WaitingForGatewayResult (auth request forwarded),
        /// WaitingForIccConfirm (SendEmvAuthResponse), then Complete.
        /// </summary>
        protected enum TransProgress { NotStarted, Started, AmountSet, WaitingForAmountConfirm, WaitingForGatewayResult, WaitingForIccConfirm, Complete }

        protected bool fakeTransactionResponse;
        protected bool currentTransSuccessful;
        /// <summary>
        /// One-shot callback stored by DisplayCustomMessage. HandleFormEntry runs it on the next
        /// form response and then sets it back to null.
        /// </summary>
        private CustomMsgDelegate customMSGCall;
        /// <summary>
        /// Compared with emvFallBackCount. With 3, the third chip read error raises
        /// emvFallBackToMsr, and CheckEmvSwipe stops blocking chip-card swipes once the count
        /// reaches 3.
        /// </summary>
        private int maxCardReadErrorsBeforeFallback = 3;
        /// <summary>
        /// Last posted amount, padded by SetAmount. It is posted again after a card removal during
        /// fallback, after form entries and after EMV card reads, so the customer does not have to
        /// enter it again.
        /// </summary>
        private string lastAmountUsed = "";

        /// <summary>
        /// Set by the auth response methods when they get a non-empty id. HandleEMVConfirmation
        /// sends the tag update to the host only while this is non-empty.
        /// </summary>
        protected string currentTransactionId = "";
        protected string currentFormText = "";

        /// <summary>
        /// Set by ResetTransaction when it also clears the fallback count, so the message 10 caused
        /// by its own hard reset is absorbed by HandleDeviceReset and not reported as a cancel.
        /// SetAmount and SetCreditTransaction clear it.
        /// </summary>
        protected bool resetInitiated;
        protected bool emvTransInprogress;
        protected bool emvCardHasBeenInserted;
        /// <summary>
        /// Counts consecutive chip read errors. HandleEMVConfirmation increments it; a successful
        /// EMV card read, a completed non-EMV auth request and a full reset set it back to 0.
        /// </summary>
        protected byte emvFallBackCount;
        protected bool fallbackSupported = true;
        protected bool emvSupported = true;
        /// <summary>
        /// Chosen from the error text in HandleEMVConfirmation. ProcessNonEmvTrans uses it to label
        /// a later fallback swipe as swiped_emv_fallback or swiped_emv_fallback_error.
        /// </summary>
        protected FallBackType currentFallBackType;
        protected bool encryptedDevice;
        /// <summary>
        /// True when the EMV card read carried no FF21 tag. HandleEMVAuthRequest then raises
        /// emvUnencryptedAuthRequested and not emvAuthRequested.
        /// </summary>
        protected bool unEncryptedDataCached;
        protected bool emvSwipeBlocked;
        /// <summary>
        /// Set from the 9F34 CVM tag. Together with the device signature setting it decides whether
        /// the EMV tags are held back until a signature arrives.
        /// </summary>
        protected bool emvSignatureRequired;
        /// <summary>
        /// Set once an auth event has been raised. HandleSignatureReceived uses it to choose
        /// between sending tags plus signature to the host and raising signatureCaptured on its
        /// own.
        /// </summary>
        protected bool transactionInProgress;
        /// <summary>
        /// Both values are taken from the message 50 request in HandleNonEMVAuthRequest and echoed
        /// back in the message 50 response by ProcessAuthResponse.
        /// </summary>
        private string pinPadSerial = "";
        private string POSTransactionId = "";
        /// <summary>
        /// Set when an EMV approval expects a signature on the device. While it is true, removing
        /// the card does not trigger the full reset in HandleCardInsertionChange.
        /// </summary>
        protected bool isWaitingForSignature;
        protected bool serviceCodeNotFound = true;
        /// <summary>
        /// EMV confirmation tags held back until the signature is captured, then sent together with
        /// it in HandleSignatureReceived.
        /// </summary>
        protected string transactionConfirmEmvTags = "";
        /// <summary>
        /// Defaults to true. LoadOptionFile sets it to false only when pg_config.xml holds the
        /// literal value false, and then contactless reads skip the chip-card swipe check.
        /// </summary>
        protected bool enforceEmvInsertionFromNFCEntry = true;
        /// <summary>
        /// Read from device variable 255 during Connect and matched exactly against model strings
        /// in IsDeviceCapableOfElectronicSignature. It stays empty before the first Connect.
        /// </summary>
        protected string ingenicoDeviceId = "";
        /// <summary>
        /// Starts as InsertCheckNotStarted. Connect runs the check once, GetCardInsertionStatus
        /// records the result, SetTerminalOnline acts on CardInserted and SleepTerm sets it back to
        /// the start value.
        /// </summary>
        private preInsertedCardCheckStatus currentpreInsertedCardCheckStatus;

        /// <summary>
        /// Minimum device config version used by IsDeviceCompatible in place of 3 when the device
        /// description equals PlsDeviceConfigDescription.
        /// </summary>
        protected int PlsSdkMinConfigVer = 2;

        /// <summary>
        /// Gateway result codes for the gwResponse argument. SendEmvAuthResponse only tests for
        /// Approved, so every other value, including NotOnline and Error, is sent to the chip as a
        /// decline.
        /// </summary>
        public const byte NotOnline = 0;
        public const byte Approved = 1;
        public const byte Delcined = 2;
        public const byte Error = 3;


        /// <summary>
        /// Most of these events are invoked without a null check, so a handler must be attached to
        /// every event the flow can reach. Only emvFallBackToMsr and emvCardReadError are checked
        /// before they are raised.
        /// </summary>
        public delegate void EmvCardInsertedDelegate();
        public event EmvCardInsertedDelegate emvCardInserted;
        public delegate void EmvCardRemovedDelegate();
        public event EmvCardRemovedDelegate emvCardRemoved;
        /// <summary>
        /// metaData receives the EMV tags as concatenated TAG:VALUE; pairs in hex, and pinData
        /// receives the hex value of tag 99 when the terminal sent one.
        /// </summary>
        public delegate void EmvAuthRequestDelegate(string track2, string ksn, string cvmMethod, string paymentType, string metaData, string pinData);
        public event EmvAuthRequestDelegate emvAuthRequested;
        public delegate void EmvUnencryptedAuthRequestDelegate(string track1, string track2, string cvmMethod, string paymentType, string metaData, string pinData);
        public event EmvUnencryptedAuthRequestDelegate emvUnencryptedAuthRequested;
        public delegate void EmvCardReadDelegate(string pan, string expDate, string fName, string lname);
        public event EmvCardReadDelegate emvCardRead;
        /// <summary>
        /// HandleEMVConfirmation raises this with the reason icc_rejected when the chip rejects a
        /// transaction the gateway had already approved.
        /// </summary>
        public delegate void VoidTransactionDelegate(string reason, string originalTransId = "");
        public event VoidTransactionDelegate voidTransactionRequested;
        public delegate void UpdateTransactionDelegate(string emvTags = "", string signature = "");
        public event UpdateTransactionDelegate updateTransactionRequested;
        /// <summary>
        /// ProcessNonEmvTrans fills the last two arguments with the cardholder first and last names
        /// read from device variables, whatever the parameter names say.
        /// </summary>
        public delegate void NfcMsdAuthDelegate(string track1, string track2, string ksn, string track1Exp, string track2Exp);
        public event NfcMsdAuthDelegate NfcMsdAuthRequested;
        public delegate void UnencryptedNfcMsdAuthDelegate(string track1, string track2);
        public event UnencryptedNfcMsdAuthDelegate unencryptedNfcMsdAuthRequested;
        /// <summary>
        /// As with the other encrypted events, the fourth and fifth arguments receive the first and
        /// last names. entryMode receives swiped, swiped_emv_fallback or swiped_emv_fallback_error.
        /// </summary>
        public delegate void SwipedAuthDelegate(string track1, string track2, string ksn, string track1Exp, string track2Exp, string entryMode);
        public event SwipedAuthDelegate swipedAuthRequested;
        public delegate void UnencryptedSwipedAuthDelegate(string track1, string track2, string entryMode);
        public event UnencryptedSwipedAuthDelegate unencryptedSwipedAuthRequested;
        public delegate void KeyedAuthDelegate(string track1, string track2, string ksn, string track1Exp, string track2Exp);
        public event KeyedAuthDelegate keyedAuthRequested;
        public delegate void UnencryptedKeyedAuthDelegate(string cardNum, string expDate, string cvv);
        public event UnencryptedKeyedAuthDelegate unencryptedKeyedAuthRequested;
        public delegate void SignatureCapturedDelegate(string signatureString);
        public event SignatureCapturedDelegate signatureCaptured;
        public delegate void CardDataWaitingOnAmountDelegate();
        public event CardDataWaitingOnAmountDelegate cardWaitingOnAmount;
        public delegate void AmountRejectedDelegate();
        public event AmountRejectedDelegate amountRejected;
        public delegate void TransactionCanceledDelegate();
        public event TransactionCanceledDelegate transactionCancelled;
        public delegate void TransactionDeclinedByChipBeforeAuthDelegate();
        public event TransactionDeclinedByChipBeforeAuthDelegate transactionDeclinedByChipPriorToAuthRequest;
        public delegate void TransactionApprovedByChipAfterAuthDelegate();
        public event TransactionApprovedByChipAfterAuthDelegate transactionApprovedByChipPostAuthRequest;
        public delegate void EmvCardSwipeBlockedDelegate();
        public event EmvCardSwipeBlockedDelegate emvCardSwipeBlocked;
        /// <summary>
        /// Receives maxCardReadErrorsBeforeFallback minus the current count. For example, after the
        /// first error it receives 3 - 1 = 2.
        /// </summary>
        public delegate void EmvCardReadErrorDelegate(int rtriesRemaining);
        public event EmvCardReadErrorDelegate emvCardReadError;
        public delegate void EmvFallBackToMsrDelegate();
        public event EmvFallBackToMsrDelegate emvFallBackToMsr;

        protected enum FallBackType { NoFallback, Error, NoMatchingAid }

        /// <summary>
        /// Result of checking for a card that was already inserted before the terminal went online.
        /// The byte values start at 0 with InsertCheckNotStarted.
        /// </summary>
        private enum preInsertedCardCheckStatus : byte
        {
            InsertCheckNotStarted = 0,
            InsertCheckStarted,
            CardInserted,
            CardNotInserted
        }

        public enum PgSdkConfigVar : byte
        {
            SdkVersion = 0,
            BuiltForConfigVersion,
            MinConfigVersion,
            MinRbaVersion,
            BuiltForRbaVersion,
            Description
        }

        /// <summary>
        /// The byte value of each member is sent as the device variable id by GetCustomVariable.
        /// Numbering starts at 1, so ConfigVersion reads variable 1 and Description reads variable
        /// 7.
        /// </summary>
        public enum PaymentGatewayDeviceConfigVar : byte
        {
            ConfigVersion = 1,
            MinSdkVersion,
            BuiltForSdkVersion,
            MinCompatibleRbaVersion,
            BuiltForRbaVersion,
            AffiliateId,
            Description,
            E2eStatus,
        }

        /// <summary>
        /// When the device Description variable equals this text, IsDeviceCompatible lowers the
        /// required config version from 3 to PlsSdkMinConfigVer.
        /// </summary>
        protected const string PlsDeviceConfigDescription = "PLS CONFIG";

        /// <summary>
        /// Cancels only while no gateway result or ICC confirmation is pending. In that case it
        /// does a full reset that clears the amount and the fallback count and returns true.
        /// Otherwise it changes nothing and returns false.
        /// </summary>
        public bool CancelTransactionBeforeAuth()
        {
            bool canceled;
            if ((curTransProgress != TransProgress.WaitingForGatewayResult) && (curTransProgress != TransProgress.WaitingForIccConfirm))
            {
                ResetTransaction(true, true);
                canceled = true;
            }
            else
            {
                canceled = false;
            }
            return canceled;
        }

        /// <summary>
        /// Clears the per-transaction state and hard-resets the terminal. Pass false for
        /// bresetAmount to keep lastAmountUsed so it can be posted again. Pass false for
        /// bresetFallBackCount to keep counting chip read errors across retries.
        /// </summary>
        protected void ResetTransaction(bool bresetAmount = true, bool bresetFallBackCount = true)
        {
            serviceCodeNotFound = true;
            transactionInProgress = false;
            isWaitingForSignature = false;
            // pinpadLogger is assigned only in InitializeDevice, so that call must come before any
            // path that reaches this method.
            pinpadLogger("Reset Transaction Called");
            transactionConfirmEmvTags = "";
            emvSignatureRequired = false;
            emvSwipeBlocked = false;
            Ksn = "";
            track1Data = "";
            track2Data = "";
            CVM = "";
            currentTransSuccessful = false;
            currentTransactionId = "";
            entryMode = TransEntryMode.Unknown;
            unEncryptedDataCached = false;
            if (bresetAmount)
            {
                lastAmountUsed = "";
            }
            if (bresetFallBackCount)
            {
                currentFallBackType = FallBackType.NoFallback;
                emvFallBackCount = 0;
                // Flags the hard reset sent below as one this class started, so the message 10 it
                // produces does not raise transactionCancelled in HandleDeviceReset.
                resetInitiated = true;
            }
            // Communication failures during the hard reset are ignored, so the local state still
            // ends as NotStarted even when the terminal did not answer.
            try
            {
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P10_REQ_HARD_RESET, "1");
                myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_10, 3);
            }
            catch (TerminalCommunicationException)
            {
            }
            curTransProgress = TransProgress.NotStarted;
            emvTransInprogress = false;
        }

        /// <summary>
        /// Sends message 61 to read the configuration entry selected by byte number 11 and value
        /// 02, and returns the raw response string that the signature methods index into.
        /// </summary>
        private string GetCreditCardInfoFromCardsDataConfig()
        {
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P61_CDT_BYTE_NBR, "11");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P61_CDT_BYTE_VAL, "02");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_61, 0);
            return myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P61_RES_BYTE_VAL);
        }

        /// <summary>
        /// Returns true only on a supported model whose config character at index 25 is 1. The
        /// response must be at least 26 characters long, otherwise Substring throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public bool IsDeviceConfiguredToCaptureElectronicSignature()
        {
            if (IsDeviceCapableOfElectronicSignature())
            {
                string sigParam = GetCreditCardInfoFromCardsDataConfig().Substring(25, 1);
                pinpadLogger("sig credit param " + sigParam);
                if (sigParam == "1")
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Exact, case-sensitive match against three model ids. ingenicoDeviceId is empty until
        /// Connect has run, so before then this returns false.
        /// </summary>
        public bool IsDeviceCapableOfElectronicSignature()
        {
            if (ingenicoDeviceId == "iSC250" || ingenicoDeviceId == "iSC350" || ingenicoDeviceId == "iSC480")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Read-modify-write of the same config record as GetCreditCardInfoFromCardsDataConfig: it
        /// replaces character 25 with 1 or 0 and writes the record back with message 60. It throws
        /// TerminalCapabilityException on unsupported models and TerminalConfigOptionException when
        /// a write does not return status 2.
        /// </summary>
        private void SetCaptureSignature(bool setSignatureOn)
        {
            String signatureToggleVal = "0";
            if (setSignatureOn)
            {
                signatureToggleVal = "1";
            }
            if (IsDeviceCapableOfElectronicSignature())
            {
                int retriesLeft = 3;
                String status = "";
                bool updated = false;
                // Up to 3 attempts. Each attempt reads the record again, so a retry writes from
                // fresh data, and the loop stops at the first status of 2.
                for (; retriesLeft > 0; retriesLeft--)
                {
                    String creditConfig = GetCreditCardInfoFromCardsDataConfig();
                    // Keeps characters 0 to 24 and everything from index 26 on. For a 30-character
                    // record, the result is 25 original characters, the toggle, then 4 original
                    // characters.
                    creditConfig = creditConfig.Substring(0, 25) + signatureToggleVal + creditConfig.Substring(26);
                    myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_NBR, "11");
                    myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_VAL, "02");
                    myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_MASK, creditConfig);
                    myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_60, 0);
                    status = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P60_RES_STATUS);
                    if (status == "2")
                    {
                        updated = true;
                        break;
                    }
                    pinpadLogger("FAILED TO get success toggling signature handling " + status);
                }
                if (!updated)
                {
                    throw new TerminalConfigOptionException("Could not update terminal config");
                }
                // After the toggle succeeds, a second entry (byte 09, value 2) is written with
                // mask 1 whatever setSignatureOn was, and any status other than 2 throws.
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_NBR, "09");
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_VAL, "2");
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_MASK, "1");
                myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_60, 0);
                status = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P60_RES_STATUS);
                if (status != "2")
                {
                    throw new TerminalConfigOptionException("Could not update terminal config");
                }
            }
            else
            {
                throw new TerminalCapabilityException("Device Can Not Capture Electronic Signature");
            }
        }

        public void EnableSignatureOnDevice()
        {
            SetCaptureSignature(true);
        }

        public void DisableSignatureOnDevice()
        {
            SetCaptureSignature(false);
        }

        /// <summary>
        /// Does not talk to the terminal. It only prepares local state and the shared wrapper and
        /// applies pg_config.xml. InitializeDevice still has to be called before any method that
        /// logs.
        /// </summary>
        public PaymentGatewayIngenicoDeviceCom()
        {
            comState = (int)TermState.COM_UNDEFINED;
            CommSet = new SETTINGS_COMMUNICATION();
            entryMode = TransEntryMode.Unknown;
            myIngenicoRBAWrapper = IngenicoRBASDKWrapper.getWrapperInstance();
            LoadOptionFile();
        }

        /// <summary>
        /// Looks for pg_config.xml next to the executing assembly. If the file is missing, every
        /// option keeps its field default.
        /// </summary>
        protected void LoadOptionFile()
        {
            String fileName = "pg_config.xml";
            String fullPath = Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), fileName);
            if (File.Exists(fullPath))
            {
                parseXmlConfigFile(fullPath);
            }
        }

        protected void parseXmlConfigFile(String fileName)
        {
            XmlDocument xDoc = new XmlDocument();
            // With no resolver set, external resources referenced from the XML are not fetched
            // while it loads.
            xDoc.XmlResolver = null;
            xDoc.Load(fileName);
            // Only the exact text false changes the setting. A missing element gives an empty
            // string, which leaves the default true in place.
            if (GetConfigValue(xDoc, "/pg-config/contactless/enforce-emv-insertion").Equals("false"))
            {
                enforceEmvInsertionFromNFCEntry = false;
            }
        }

        /// <summary>
        /// Returns the string value of the first node that matches the XPath, or an empty string
        /// when nothing matches.
        /// </summary>
        protected string GetConfigValue(XmlDocument doc, String xpathString)
        {
            XPathNavigator nav = doc.CreateNavigator();
            XPathNodeIterator iter;
            XPathExpression xPath = XPathExpression.Compile(xpathString);
            iter = nav.Select(xPath);
            String Value = "";

            if (iter.MoveNext())
            {
                Value = iter.Current.Value;
            }
            return Value;
        }

        public TermState GetCommState()
        {
            return (TermState)comState;
        }

        private void CallTraceLogger(string msg)
        {

        }

        private void CallPinPadLogger(string msg)
        {
          
        }

        /// <summary>
        /// Logs only the length of sensitive values. For example, a 37-character track becomes [37
        /// chars masked], and null or empty becomes an empty string.
        /// </summary>
        private static string MaskForLog(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            return "[" + value.Length + " chars masked]";
        }

        /// <summary>
        /// Replaces null log handlers with handlers that do nothing, so pinpadLogger is never null
        /// afterwards. It assigns pinpadLogger before RBA_API.Initialize, so logging works even
        /// when initialization fails.
        /// </summary>
        public ERROR_ID InitializeDevice(LogHandler apiLogHandler = null, LogHandler mypinpadLogger = null)
        {
            if (apiLogHandler == null)
            {
                apiLogHandler = new LogHandler(CallTraceLogger);
            }
            if (mypinpadLogger == null)
            {
                mypinpadLogger = new LogHandler(CallPinPadLogger);
            }

            pinpadLogger = mypinpadLogger;

            ERROR_ID ret = RBA_API.Initialize();
            // The handler is created in all cases but registered with the SDK only when
            // initialization succeeds. Without it no unsolicited message reaches PinpadHandler.
            PinPadMessageHandler pinpadHandler = new PinPadMessageHandler(this.PinpadHandler);

            if (ret == ERROR_ID.SUCCESS)
            {
                //setup logging
                RBA_API.logHandler = apiLogHandler;
                RBA_API.SetDefaultLogLevel(LOG_LEVEL.LOG_LEVEL_NONE);

                //set unsolicited handler
                RBA_API.pinpadHandler = pinpadHandler;
                //set default comm timeouts
                SETTINGS_COMM_TIMEOUTS commTimeouts = new SETTINGS_COMM_TIMEOUTS();
                // Connect, receive and send timeouts all get the same value of 1000.
                commTimeouts.ConnectTimeout = 1000;
                commTimeouts.ReceiveTimeout = 1000;
                commTimeouts.SendTimeout = 1000;
                RBA_API.SetCommTimeouts(commTimeouts);
                //set our status to initialized
                comState = (int)TermState.COM_DETCTING;
             
            }
            return ret;
        }

        private void ListPortInfo()
        {
        }

        /// <summary>
        /// Sends message 61 for entry 19, value 1, and returns true only when the device answers
        /// exactly 1. Any other answer, including empty, gives false.
        /// </summary>
        public bool IsEmvContactEntryTypeSupported()
        {
            bool isSupported;
            // gets the first check to determine if EMV is supported on device
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P61_CDT_BYTE_NBR, "19");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P61_CDT_BYTE_VAL, "1");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_61, 0);
            if (myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P61_RES_BYTE_VAL).Equals("1"))
            {
                isSupported = true;
            }
            else
            {
                isSupported = false;
            }

            return isSupported;
        }

        /// <summary>
        /// Writes mask 1 to entry 19 and sets both local flags without checking the message 60
        /// status, so the local flags can differ from the device if the write fails.
        /// </summary>
        public void EnableEmvContactEntryType()
        {
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_NBR, "19");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_VAL, "1");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_MASK, "1");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_60, 0);
            fallbackSupported = true;
            emvSupported = true;
        }

        /// <summary>
        /// Turning EMV contact off also turns off MSR fallback locally, so CheckEmvSwipe never
        /// reports EmvFallBackAllowed afterwards.
        /// </summary>
        public void DisableEmvContactEntryType()
        {
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_NBR, "19");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_VAL, "1");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_MASK, "0");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_60, 0);
            fallbackSupported = false;
            emvSupported = false;
        }

        /// <summary>
        /// Entry 7, value 29 takes mask 1 (track2 with CVV2), mask 2 (without CVV2) or, in
        /// DisableKeyEntryType, mask 0.
        /// </summary>
        public void EnableKeyEntryType(Boolean getCvv2 = true)
        {
            String SetMask = "";
            if (getCvv2)
            {
                //Capture track2 with CVV2 data
                SetMask = "1";
            }
            else
            {
                //Capture track2 without CVV2 data
                SetMask = "2";
            }
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_NBR, "7");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_VAL, "29");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_MASK, SetMask);
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_60, 0);
        }

        public void DisableKeyEntryType()
        {
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_NBR, "7");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_VAL, "29");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_MASK, "0");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_60, 0);
        }

        //0x08 01 DISC (bit 0)
        public void EnableNfcEntryType()
        {
            // Entry 8, value 1 is switched with mask 1 here and mask 0 in DisableNfcEntryType. As
            // with the other entry-type writes, no status is checked.
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_NBR, "8");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_VAL, "1");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_MASK, "1");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_60, 0);
        }

        public void DisableNfcEntryType()
        {

            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_NBR, "8");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_VAL, "1");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_MASK, "0");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_60, 0);
        }

        public void SetPinBypassOn()
        {
            SetPinBypass(true);
        }

        /// <summary>
        /// Walks the records of entry 21 starting with record 1. For each one it replaces the
        /// character at index 20 with 1 or 0 and writes the record back.
        /// </summary>
        private void SetPinBypass(bool setOn)
        {
            byte PpdlTable = 1;
            String ppdlRecord = "";
            String newppdl = "";
            String ppdlToggleVal;

            if (setOn)
            {
                ppdlToggleVal = "1";
            }
            else
            {
                ppdlToggleVal = "0";
            }

            while (true)
            {
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P61_CDT_BYTE_NBR, "21");
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P61_CDT_BYTE_VAL, PpdlTable.ToString());
                myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_61, 0);
                ppdlRecord = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P61_RES_BYTE_VAL);
                // The loop ends at the first record whose response is shorter than 20 characters,
                // which is how the end of the table is found.
                if (ppdlRecord.Length < 20)
                {
                    break;
                }
                newppdl = ppdlRecord.Substring(0, 20) + ppdlToggleVal + ppdlRecord.Substring(21);
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_NBR, "21");
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_VAL, PpdlTable.ToString());
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_MASK, newppdl);
                myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_60, 0);
                PpdlTable++;

            }
        }

        public void SetPinBypassOff()
        {
            SetPinBypass(false);
        }

        //port info Methods
        public void SetComPortInfo(String comPort, uint comBaudRate, uint comDataBits, uint comParity, uint comStopBits, uint comFlowControl)
        {

            // Overwrites the whole RS232 configuration and moves comState to COM_SETUP whatever
            // the previous state was. COM_SETUP is the state Connect requires.
            CommSet.interface_id = 1; //RS232 settings
            CommSet.rs232_config.ComPort = comPort;
            CommSet.rs232_config.BaudRate = comBaudRate;
            CommSet.rs232_config.DataBits = comDataBits;
            CommSet.rs232_config.Parity = comParity;
            CommSet.rs232_config.StopBits = comStopBits;
            CommSet.rs232_config.FlowControl = comFlowControl;

            comState = (int)TermState.COM_SETUP;
        }

        /// <summary>
        /// Allowed only in COM_SETUP, otherwise it throws. On success it reads the encryption mode,
        /// EMV support and the model id, then checks once for a card that is already inserted.
        /// </summary>
        public bool Connect()
        {

            if (comState == (int)TermState.COM_SETUP)
            {
                ERROR_ID res = RBA_API.Connect(CommSet);
                // INCORRECT_VERSION is treated as a successful connection, so the compatibility
                // checks are left to IsDeviceCompatible.
                if ((res == ERROR_ID.SUCCESS) || (res == ERROR_ID.INCORRECT_VERSION))
                {
                    //tag ourselves as connected
                    comState = (int)TermState.COM_CONNECTED;
                    try
                    {
                        //determine if we are connected to a P2Pe or not
                        encryptedDevice = IsDeviceEncrypted();
                    }
                    catch (Exception e)
                    {
                        // A failed encryption query moves the state back to COM_SETUP, so a later
                        // Connect can retry without calling SetComPortInfo again.
                        comState = (int)TermState.COM_SETUP;
                        return false;
                    }
                    //EMV capable devices that somehow havent been loaded with emv entry mode will break in our lib if they are disabled.
                    //if they are not disabled or enabled we cant update the device without screwing things up so our only option here is to 
                    //disable our fallback param
                    emvSupported = IsEmvContactEntryTypeSupported();
                    // Device variable 255 supplies the model id that the signature capability
                    // check matches against.
                    ingenicoDeviceId = GetDeviceVariable("255");

                    // Only the first Connect after start or after SleepTerm sends message 101.
                    // Later connects keep the result that was already recorded.
                    switch (currentpreInsertedCardCheckStatus)
                    {
                        case (preInsertedCardCheckStatus.InsertCheckNotStarted):
                            TriggerCheckForInsertedCard();
                            break;
                    }


                    return true;

                }
                else
                {
                    return false;
                }

            }
            else
            {
                throw new Exception("not connected");
            }



        }

        /// <summary>
        /// Sends message 29 with the numeric value of the enum member as the variable id, and
        /// returns the data only when the status is 2. Otherwise it returns an empty string.
        /// </summary>
        private string GetCustomVariable(PaymentGatewayDeviceConfigVar paymentGatewayVar)
        {
            byte var = (byte)paymentGatewayVar;
            var value = "";
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P29_REQ_VARIABLE_ID, var.ToString());
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_29, 0);
            if (myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P29_RES_STATUS) == "2")
            {
                value = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P29_RES_VARIABLE_DATA);
            }

            return value;
        }

        /// <summary>
        /// Reads four of the eight custom variables and trims each one. A variable that could not
        /// be read shows up as an empty string, not as a missing key.
        /// </summary>
        public Dictionary<PaymentGatewayDeviceConfigVar, string> GetConfigVersions()
        {
            Dictionary<PaymentGatewayDeviceConfigVar, string> values = new Dictionary<PaymentGatewayDeviceConfigVar, string>();

            var deviceConfigVersion = GetCustomVariable(PaymentGatewayDeviceConfigVar.ConfigVersion).Trim();
            values.Add(PaymentGatewayDeviceConfigVar.ConfigVersion, deviceConfigVersion);

            var deviceMinSdkVersion = GetCustomVariable(PaymentGatewayDeviceConfigVar.MinSdkVersion).Trim();
            values.Add(PaymentGatewayDeviceConfigVar.MinSdkVersion, deviceMinSdkVersion);

            var deviceMinRbaVersion = GetCustomVariable(PaymentGatewayDeviceConfigVar.MinCompatibleRbaVersion).Trim();
            values.Add(PaymentGatewayDeviceConfigVar.MinCompatibleRbaVersion, deviceMinRbaVersion);

            var deviceDescription = GetCustomVariable(PaymentGatewayDeviceConfigVar.Description).Trim();
            values.Add(PaymentGatewayDeviceConfigVar.Description, deviceDescription);

            return values;
        }

        /// <summary>
        /// Returns true or throws TerminalSdkCompatibilityException. Every failed check adds an
        /// error code and a line of text, and all of them are reported together at the end.
        /// </summary>
        public Boolean IsDeviceCompatible()
        {
            Boolean retVal = true;

            var deviceConfigVersion = GetCustomVariable(PaymentGatewayDeviceConfigVar.ConfigVersion).Trim();

            var configVariables = GetConfigVersions();

            var rbaVersion = GetRBADeviceVersion();

            var errorMessage = "";

            var configErrors = new List<TerminalSdkCompatibilityException.ConfigError>();

            var deviceDescription = configVariables[PaymentGatewayDeviceConfigVar.Description];

            // The default minimum is 3. Worked case: config version 2 passes when the description
            // is PLS CONFIG (minimum 2) but fails as too old with any other description.
            int myMinimumConfigVersion = 3;
            if (deviceDescription == PlsDeviceConfigDescription)
            {
                myMinimumConfigVersion = PlsSdkMinConfigVer;
            }


            ////////////////////
            /// Check Invalid Values                     
            ////////////////////

            if (configVariables[PaymentGatewayDeviceConfigVar.ConfigVersion] == "")
            {
                // An empty config version throws at once with just this error, before the version
                // numbers are parsed.
                errorMessage = "Invalid Device Config for SDK (" + myMinimumConfigVersion + ")" + Environment.NewLine;
                configErrors.Add(TerminalSdkCompatibilityException.ConfigError.DeviceConfigIsTooOld);
                throw new TerminalSdkCompatibilityException(errorMessage, configErrors);
            }

            //////////////////////
            /// Check Supported Config Versions             
            //////////////////////

            var currentConfigVersion = Int32.Parse(configVariables[PaymentGatewayDeviceConfigVar.ConfigVersion]);

            // Int32.Parse throws FormatException for non-numeric text, and that escapes in place
            // of a compatibility error.
            if (currentConfigVersion < myMinimumConfigVersion)
            {
                errorMessage = "Device Config (" + currentConfigVersion.ToString() +
                               ") Too Old for SDK( " + myMinimumConfigVersion.ToString() + ")" + Environment.NewLine;
                configErrors.Add(TerminalSdkCompatibilityException.ConfigError.DeviceConfigIsTooOld);
            }

            ///////////////////
            /// Check SDK Version
            ///////////////////
            var sdkVersion = typeof(PaymentGatewayIngenicoDeviceCom).Assembly.GetName().Version;
            var sdkVersionDeviceRequired = new Version(configVariables[PaymentGatewayDeviceConfigVar.MinSdkVersion]);
            if (sdkVersionDeviceRequired > sdkVersion)
            {
                configErrors.Add(TerminalSdkCompatibilityException.ConfigError.SdkIsTooOld);
                errorMessage = errorMessage + "PG SDK (" + sdkVersion.ToString() +
                               ") Too Old for config( " + sdkVersionDeviceRequired.ToString()
                               + ")" + Environment.NewLine;
            }



            ////////////////////
            /// Check RBA Version
            ////////////////////


            Int32 minRbaRequired = Int32.Parse(configVariables[PaymentGatewayDeviceConfigVar.MinCompatibleRbaVersion]);
            // rbaVersion comes from the message 7 reply in GetRBADeviceVersion. Both values are
            // plain integers, so the comparison is numeric.
            if (rbaVersion < minRbaRequired)
            {
                errorMessage = errorMessage + "RBA on device  (" + rbaVersion.ToString() +
                                ") Too Old for config( " + minRbaRequired.ToString() + ")" + Environment.NewLine;
                configErrors.Add(TerminalSdkCompatibilityException.ConfigError.RbaIsTooOld);
            }

            // Collects every failed check into one exception, so the caller gets all the
            // incompatibilities at once.
            if (configErrors.Count > 0)
            {
                throw new TerminalSdkCompatibilityException(errorMessage, configErrors);
            }




            return retVal;

        }

        /// <summary>
        /// Uploads a local file with message 111 under the same file name on the device. The
        /// extension check is case-insensitive because of ToUpper. The method always returns true,
        /// and the response status is only logged.
        /// </summary>
        public bool PutFile(string osFileName)
        {
            var extension = Path.GetExtension(osFileName).ToUpper();
            var shouldUnzip = "1";
            // For these four extensions unzip is set to 0. Every other extension is sent with
            // unzip 1.
            if (extension == ".TGZ" || extension == ".PGZ" || extension == ".OGZ" || extension == ".MP4")
            {
                shouldUnzip = "0";
            }
            var filename = Path.GetFileName(osFileName);

            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P62_REQ_FILE_POSITION, "0");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P62_REQ_CMP_ALGO, "8");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P62_REQ_UNZIP, shouldUnzip);
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P62_REQ_MODE, "1");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P62_REQ_PATH_SOURCE, osFileName);
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P62_REQ_PATH_TARGET, filename);
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_111, 0);


            pinpadLogger("P62_RES_STATUS " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P62_RES_STATUS));
            pinpadLogger("P62_RES_FILE_LENGTH " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P62_RES_FILE_LENGTH));
            if (shouldUnzip == "0")
            {
                // Only uploads sent with unzip 0 are followed by message 97.
                myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_97, 0);
            }
            return true;
        }

        private string GetEmvContactCrc()
        {
            return GetFileCrc("PG.INI");
        }

        /// <summary>
        /// Sends message 63 for the given path. It returns the checksum only when the status is 0
        /// (not 2 as for variable reads), otherwise an empty string.
        /// </summary>
        private string GetFileCrc(string fileName)
        {
            var crc = "";
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P63_REQ_PATH, fileName);
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P63_RES_CMP_ALGO, "1");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_63, 0);
            if (myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P63_RES_STATUS) == "0")
            {
                crc = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P63_RES_CHK);

            }
            return crc;
        }

        /// <summary>
        /// Communication errors are swallowed, so the caller gets an empty string instead of an
        /// exception.
        /// </summary>
        private string GetCurrentDisplayText()
        {
            String retVal = "";
            try
            {
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P11_REQ_OPTION, "01");
                myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_11, 0);
                String returnCode = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P11_RES_RETURN_CODE);
                retVal = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P11_RES_TEXT);
            }
            catch (TerminalCommunicationException e)
            {
                // Don't care
            }

            return retVal;
        }

        /// <summary>
        /// Works in any state from COM_DETCTING upwards, meaning after a successful
        /// InitializeDevice. Before that it throws.
        /// </summary>
        public string GetRBAApiVersion()
        {
            string retval = "";
            if (comState >= (int)TermState.COM_DETCTING)
            {

                retval = RBA_API.GetVersion();
            }
            else
            {
                throw new Exception("not connected");
            }
            return retval;
        }

        /// <summary>
        /// Sends message 7 and parses the RBA info field as an integer. A non-numeric answer throws
        /// FormatException.
        /// </summary>
        public int GetRBADeviceVersion()
        {
            if (comState >= (int)TermState.COM_DETCTING)
            {
                myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_7, 0);
                return Int32.Parse(myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P7_RES_INFO_RBA));
            }
            else
            {
                throw new Exception("not connected");
            }
        }

        /// <summary>
        /// Returns true only when entry 91, value 1 reads back exactly 11. Any other answer counts
        /// as unencrypted.
        /// </summary>
        public bool IsDeviceEncrypted()
        {
            bool retval = false;
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P61_CDT_BYTE_NBR, "91");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P61_CDT_BYTE_VAL, "1");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_61, 0);

            if (myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P61_RES_BYTE_VAL) == "11")
            {
                retval = true;
            }
            else
            {
                retval = false;
            }

            return retval;

        }

        /// <summary>
        /// Needs COM_CONNECTED. It turns on swipe detection and sets the terminal online. If
        /// Connect found a card already inserted, it first starts the EMV flow for that card and
        /// later raises emvCardInserted. A communication failure moves the state back to
        /// COM_CONNECTED and returns false.
        /// </summary>
        public bool SetTerminalOnline()
        {
            if (comState == (int)TermState.COM_CONNECTED)
            {
                //set terminal online
                
                try
                {
                    IngenicoSDKTurnOnCardSwipeDetection();
                    // Set before the branch below, so the inserted-card path and anything the host
                    // does from the delayed event already see the operational state that SetAmount
                    // and the other transaction calls require.
                    comState = (int)TermState.COM_OPERATIONAL;                    
                    switch (currentpreInsertedCardCheckStatus)
                    {
                        case (preInsertedCardCheckStatus.CardInserted):
                            StartEMVTransactionFromPreinsertedCard();
                            IngenicoSDKTerminalOnline();
                            // BeginInvoke runs the lambda asynchronously. SetTerminalOnline
                            // returns at once, and the host receives emvCardInserted about 1000 ms
                            // later on another thread.
                            EmvCardInsertedDelegate delCardInserted = () =>
                                {
                                    System.Threading.Thread.Sleep(1000);
                                    emvCardInserted();
                                };
                            delCardInserted.BeginInvoke(null, null);
                            break;
                        default:
                            //set the sdk to online mode                   
                            IngenicoSDKTerminalOnline();
                            break;
                    }
                }
                catch (TerminalCommunicationException e)
                {
                    comState = (int)TermState.COM_CONNECTED;
                    return false;
                }


                return true;
            }
            else
            {
                throw new Exception("Terminal not connected");
            }
        }

        /// <summary>
        /// Entry 5, value 2 is written with mask 1 before going online. Like the other
        /// configuration writes, it does not read back a status.
        /// </summary>
        private void IngenicoSDKTurnOnCardSwipeDetection()
        {
            //turn on card swipe detection
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_NBR, "5");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_VAL, "2");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P60_CDT_BYTE_MASK, "1");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_60, 0);
        }

        /// <summary>
        /// Sends message 1 with both ids set to 0000. GetTerminalAppId and GetTerminalParamId later
        /// read the response fields of this message.
        /// </summary>
        private void IngenicoSDKTerminalOnline()
        {

            //set the sdk to online mode
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P1_REQ_PLWID, "0000");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P1_REQ_APPWID, "0000");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_1, 0); 
        }

        /// <summary>
        /// Sends message 101 and then reads the P100 selection result through
        /// GetCardInsertionStatus to decide whether a card is already inserted.
        /// </summary>
        public void TriggerCheckForInsertedCard(){
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P101_REQ_CONTROL, "00");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P101_REQ_DPL_IDLE, "0");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P101_REQ_DPL_INSERT, "0");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_101, 0);
            GetCardInsertionStatus();
        }

        /// <summary>
        /// Returns the field from the last message 1 response. It only works in COM_OPERATIONAL.
        /// </summary>
        public String GetTerminalAppId()
        {
            if (comState == (int)TermState.COM_OPERATIONAL)
            {
                return myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P1_RES_PLWID);
            }
            else
            {
                throw new Exception("Terminal not online");
            }
        }

        public String GetTerminalParamId()
        {
            if (comState == (int)TermState.COM_OPERATIONAL)
            {
                return myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P1_RES_APPWID);
            }
            else
            {
                throw new Exception("Terminal not online");
            }
        }

        /// <summary>
        /// Does not send message 7 itself. It returns whatever the last message 7 reply left, for
        /// example the one from GetRBADeviceVersion during IsDeviceCompatible.
        /// </summary>
        public String GetTerminalAppVersion()
        {
            if (comState == (int)TermState.COM_OPERATIONAL)
            {
                return myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P7_RES_INFO_RBA);
            }
            else
            {
                throw new Exception("Terminal not online");
            }
        }

        /// <summary>
        /// Marks a new transaction as started without contacting the terminal.
        /// </summary>
        public void StartNewTrans()
        {
            entryMode = TransEntryMode.Unknown;
            curTransProgress = TransProgress.Started;
        }

        /// <summary>
        /// Forces payment type 01. Communication errors give false; a state other than
        /// COM_OPERATIONAL throws.
        /// </summary>
        protected bool SetSaleTransaction()
        {
            if (comState == (int)TermState.COM_OPERATIONAL)
            {
                try
                {
                    //set framework to sale mode (as opposed to refund)
                    myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P14_REQ_FORCE_PAY_TYPE, "01");
                    myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_14, 0);
                }
                catch (TerminalCommunicationException e)
                {
                    return false;
                }
                return true;
            }
            else
            {
                throw new Exception("Terminal not online");
            }

        }

        /// <summary>
        /// Forces payment type 03 and clears resetInitiated, so a later device reset is again
        /// treated as one the terminal started.
        /// </summary>
        public bool SetCreditTransaction()
        {
            if (comState == (int)TermState.COM_OPERATIONAL)
            {
                try
                {
                    myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P14_REQ_FORCE_PAY_TYPE, "03");
                    myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_14, 3);
                    resetInitiated = false;
                }
                catch (TerminalCommunicationException e)
                {
                    return false;
                }
                return true;
            }
            else
            {
                throw new Exception("Terminal not online");
            }

        }

        /// <summary>
        /// Pads to at least three digits before the state check. For example, 5 becomes 005 and
        /// 1234 stays 1234. The padded value is what is sent and what lastAmountUsed stores.
        /// </summary>
        public void SetAmount(String amount)
        {
            amount = amount.PadLeft(3, '0');
            if (comState == (int)TermState.COM_OPERATIONAL)
            {
                resetInitiated = false;
                lastAmountUsed = amount;
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P13_REQ_AMOUNT, amount);
                myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_13, 3);
                curTransProgress = TransProgress.WaitingForAmountConfirm;
            }
            else
            {
                throw new Exception("Terminal not online");
            }

        }

        /// <summary>
        /// Sends message 4 with debit marked as not available. The amount is sent and stored only
        /// when it is non-empty, so calling this with no argument keeps the stored amount.
        /// </summary>
        public void SetCreditCardType(String amount = "")
        {
            if (comState == (int)TermState.COM_OPERATIONAL)
            {
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P4_REQ_DEBIT_AVAILABLE, "0");
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P4_REQ_DEBIT_CARD_TYPE, "B");
                if (amount != "")
                {
                    lastAmountUsed = amount;
                    myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P4_REQ_AMOUNT, amount);
                }

                myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_4, 3);
            }
            else
            {
                throw new Exception("Terminal not online");
            }

        }

        /// <summary>
        /// From COM_CONNECTED upwards it goes offline, disconnects and shuts the SDK down, and
        /// always ends in COM_UNDEFINED. InitializeDevice and SetComPortInfo must then run again.
        /// Exceptions while going offline or disconnecting are only logged.
        /// </summary>
        public void SleepTerm()
        {
            if (comState >= (int)TermState.COM_CONNECTED)
            {
                try
                {
                    SetTerminalOffline();
                    DisconnectFromTerminal();
                    comState = (int)TermState.COM_SETUP;
                } 
                catch (Exception e)
                {
                   pinpadLogger("exception occured!!" + Environment.NewLine + e.ToString());
                }

                //frees our locks on the com port
                ERROR_ID retVal = RBA_API.Shutdown();
                if (retVal == ERROR_ID.SUCCESS)
                {
                    pinpadLogger("Shutdown");
                }
                
                comState = (int)TermState.COM_UNDEFINED;
                currentpreInsertedCardCheckStatus = preInsertedCardCheckStatus.InsertCheckNotStarted;
                
            }
            // Runs in every state, so the next Connect checks for an inserted card again.
            currentpreInsertedCardCheckStatus = preInsertedCardCheckStatus.InsertCheckNotStarted;
        }

        private void SetTerminalOffline()
        {
            // Message 0 is sent only when the terminal is operational, but the state always ends
            // as COM_CONNECTED so that DisconnectFromTerminal still runs.
            if (comState >= (int)TermState.COM_OPERATIONAL)
            {
                //set term offline
                myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_0, 0);
            }
            comState = (int)TermState.COM_CONNECTED;

        }

        private void DisconnectFromTerminal()
        {
            if (comState >= (int)TermState.COM_CONNECTED)
            {

                ERROR_ID retVal = RBA_API.Disconnect();
                if (retVal == ERROR_ID.SUCCESS)
                {
                    pinpadLogger("Disconnected");
                }
                comState = (int)TermState.COM_SETUP;


            }
        }

        /// <summary>
        /// Posts the stored amount again by sending message 4 and then message 13. With no stored
        /// amount it does nothing. It is called from terminal callbacks, and it throws if the
        /// terminal is no longer operational.
        /// </summary>
        public void DoRemainingPrepTestTransaction()
        {
            if (comState == (int)TermState.COM_OPERATIONAL)
            {

                if (lastAmountUsed != "")
                {
                    SetCreditCardType(lastAmountUsed);
                    SetAmount(lastAmountUsed);
                }
            }
            else
            {
                throw new Exception("Terminal not online");
            }

        }

        private delegate void CustomMsgDelegate();
       
        /// <summary>
        /// Builds the request 24.MSG.K3Z, FS, TPROMPTLINE1,&lt;text&gt;, FS, t,&lt;timeout&gt;,
        /// with FS being the 0x1C byte, and sends it as a custom message. A null callback leaves
        /// any pending callback in place.
        /// </summary>
        private void DisplayCustomMessage(String promptIdOrText, int timeoutInSeconds, CustomMsgDelegate postCustomMsgFunction = null)
        {
            StringBuilder formReq = new StringBuilder();

            byte[] tempByteArray = { 0x1C };
            String FS = System.Text.Encoding.ASCII.GetString(tempByteArray);

            //format is FNC.KEYS<FS><Form Variables><FS><Button Enable>
            //FORM name
            formReq.Append("24.MSG.K3Z");
            formReq.Append(FS);
            //Form Variables
            formReq.Append("TPROMPTLINE1,");
            formReq.Append(promptIdOrText);

            formReq.Append(FS);
            formReq.Append("t,");
            formReq.Append(timeoutInSeconds.ToString());

            RBA_API.SendCustomMessage(formReq.ToString(), true);
            if (postCustomMsgFunction != null)
            {
                customMSGCall = postCustomMsgFunction;
            }
        }

        //message cleanup activities.
        private void PostMessageRejection()
        {
            //we need to refresh our amount
            if (!emvCardHasBeenInserted)
            {
                // Only when no chip card is inserted: it resets while keeping the amount, though
                // this clears the fallback count, and then posts the amount again.
                ResetTransaction(false);
                pinpadLogger(" tempLast amount  : " + lastAmountUsed);
                if (lastAmountUsed != null && lastAmountUsed != "")
                {
                    SetAmount(lastAmountUsed);
                }
            }

        }

        /// <summary>
        /// Replies to a message 19 input check. The counter from the request is sent back so the
        /// terminal can match the reply to its request.
        /// </summary>
        private void SendStbResponse(String paymentType, String accountNumber, String counter)
        {
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P19_RES_MODE, paymentType);
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P19_RES_ACCOUNT_NBR, accountNumber);
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P19_RES_COUNTER, counter);
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_19, 0);
        }

        /// <summary>
        /// Reads the service code from device variable 000413. Without one, or after a
        /// communication error, the result stays EmvUnknown so GetEmvStatus tries again.
        /// </summary>
        private EmvDetectionState CheckEmvSwipe(String accountNumber, String counter)
        {
            EmvDetectionState retVal = EmvDetectionState.EmvUnknown;
            try
            {
                pinpadLogger("checking for EMV SWIPE");
                string serviceCode = "";
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P29_REQ_VARIABLE_ID, "000413");
                myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_29, 0);
                if (myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P29_RES_STATUS) == "2")
                {
                    serviceCode = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P29_RES_VARIABLE_DATA);
                }
                if (serviceCode != "")
                {
                    pinpadLogger("Service Code found ");
                    pinpadLogger("emvFallBack count = " + emvFallBackCount.ToString());
                    // Once the fallback count reaches the limit and fallback is allowed, the swipe
                    // is accepted whatever the service code says.
                    if ((emvFallBackCount >= maxCardReadErrorsBeforeFallback) && fallbackSupported)
                    {
                        retVal = EmvDetectionState.EmvFallBackAllowed;
                    }
                    else
                    {
                        // A first digit of 2 or 6 marks a chip card. The swipe is blocked by
                        // replying with payment type -. For example, service code 201 with a
                        // fallback count of 0 ends here.
                        if (serviceCode[0] == '2' || serviceCode[0] == '6')
                        {
                            string paymentType = "-";
                            emvSwipeBlocked = true;
                            emvCardSwipeBlocked();
                            pinpadLogger("EMV CARD DETECTED: ");
                            SendStbResponse(paymentType, accountNumber, counter);
                            return EmvDetectionState.EmvBlocked;
                        }
                        else
                        {
                            retVal = EmvDetectionState.NotEmv;
                        }
                    }

                }
            }
            catch (TerminalCommunicationException e)
            {
            }

            return retVal;
        }

        /// <summary>
        /// Calls CheckEmvSwipe up to 5 times with a 500 ms pause before each call, so it can block
        /// for about 2.5 seconds. It stops at the first result that is not EmvUnknown.
        /// </summary>
        private EmvDetectionState GetEmvStatus(String accountNumber, String counter)
        {
            int retryCount = 0;

            EmvDetectionState retVal = EmvDetectionState.EmvUnknown;
            do
            {
                Thread.Sleep(500);
                pinpadLogger("Callling check EMV SWIPE for Amount check");
                retVal = CheckEmvSwipe(accountNumber, counter);
                pinpadLogger("EMV check swipe result " + retVal.ToString());
                retryCount++;
            } while (retVal == EmvDetectionState.EmvUnknown && retryCount < 5);

            return retVal;
        }

        public void SendNonEmvAuthResponse(byte gwResponse, String transactionId = "")
        {
        }

        /// <summary>
        /// Answers the chip with message 104. Tag 8A carries 00 for Approved or 05 for anything
        /// else, followed by the gateway tags. The progress then moves to WaitingForIccConfirm, and
        /// the result arrives later as message 105.
        /// </summary>
        public void SendEmvAuthResponse(Dictionary<String, String> parsedEmvTags, byte gwResponse, String transactionId = "")
        {
            if (emvSignatureRequired && IsDeviceConfiguredToCaptureElectronicSignature())
            {
                pinpadLogger("sig requred device captures sig");
                //the sig bool flips to false when the verify signature method is called.
                isWaitingForSignature = true;
            }
            //send response back to term
            //0x104 08 BTUR (bit 6)
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P104_REQ_CONTROL, "00");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P104_REQ_DPL_IDLE, "0");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P104_REQ_DPL_INSERT, "0");
            // An empty transactionId keeps the id from an earlier call. HandleEMVConfirmation
            // needs a non-empty id to send the tag update to the host.
            if (transactionId != "")
            {
                currentTransactionId = transactionId;
            }
            // Only a response equal to Approved sends 8A "00" and marks success.
            // Any other value sends "05".
            if (gwResponse == Approved)
            {
                pinpadLogger("Approved response is 1");
                RBA_API.AddTagParam(MESSAGE_ID.MESSAGE_104, 0x8A, "00");
                currentTransSuccessful = true;

            }
            else
            {
                pinpadLogger("DECLINED response is not 1");
                RBA_API.AddTagParam(MESSAGE_ID.MESSAGE_104, 0x8A, "05");
            }

            // Each tag/value pair is converted from hex. For example, key 9F27 with value 80 is
            // added as tag 0x9F27 with the single byte 0x80. A conversion failure throws
            // GatewayDataException before message 104 is sent.
            if (parsedEmvTags != null)
            {
                foreach (KeyValuePair<String, String> pair in parsedEmvTags)
                {
                    byte[] val;
                    int tagInt;
                    try
                    {
                        val = StringToByteArrayFastest(pair.Value);
                        tagInt = GetHexValOfEmvTagIdStr(pair.Key);
                    }
                    catch (Exception e)
                    {
                        throw new GatewayDataException("EMV Tags could not be parsed");
                    }
                    pinpadLogger("tagId " + tagInt.ToString("X2"));
                    pinpadLogger("Value " + BinaryUtil.ByteArrayToHexString(val));
                    RBA_API.AddTagParam(MESSAGE_ID.MESSAGE_104, tagInt, val);
                }
            }
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_104, 0);

            curTransProgress = TransProgress.WaitingForIccConfirm;

        }

        /// <summary>
        /// For EMV it sends message 104 with the gateway tags first and then tag 8A carrying
        /// responseCode (default 05). For non-EMV it answers message 50 with card result NN and
        /// auth code 000000, which always ends in a full reset.
        /// </summary>
        public void SendAuthDeclined(String transactionId = "", Dictionary<String, String> parsedEmvTags = null, string responseCode = "05")
        {
            // emvTransInprogress is set by HandleEMVCardRead and cleared by ResetTransaction, and
            // it picks which message this decline is sent as.
            if (emvTransInprogress)
            {
                //0x104 08 BTUR (bit 6)                            
                if (transactionId != "")
                {
                    currentTransactionId = transactionId;
                }

                if (parsedEmvTags != null)
                {
                    foreach (KeyValuePair<String, String> pair in parsedEmvTags)
                    {
                        byte[] val;
                        int tagInt;
                        try
                        {
                            val = StringToByteArrayFastest(pair.Value);
                            tagInt = GetHexValOfEmvTagIdStr(pair.Key);
                        }
                        catch (Exception e)
                        {
                            throw new GatewayDataException("EMV Tags could not be parsed");
                        }
                        pinpadLogger("tagId " + tagInt.ToString("X2"));
                        pinpadLogger("Value " + BinaryUtil.ByteArrayToHexString(val));
                        

                        RBA_API.AddTagParam(MESSAGE_ID.MESSAGE_104, tagInt, val);
                    }
                }
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P104_REQ_CONTROL, "00");
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P104_REQ_DPL_IDLE, "0");
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P104_REQ_DPL_INSERT, "0");
                RBA_API.AddTagParam(MESSAGE_ID.MESSAGE_104, 0x8A, responseCode);

                myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_104, 0);
          
            }
            else
            {
                //NN needs to be sent for a declined transaction
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P222_RES_CARD_TX, "NN");
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P225_RES_MSG_TX, "Declined");

                ProcessAuthResponse(transactionId, "000000");
            }
        }

        /// <summary>
        /// Same split as SendAuthDeclined. The EMV path always sends 8A 05, and adds tag 0x0D1004
        /// with value 0 when online is false. The non-EMV path answers with card result EE.
        /// </summary>
        public void SendAuthErrored(String transactionId = "", bool online = true)
        {
            if (emvTransInprogress)
            {
                if (transactionId != "")
                {
                    currentTransactionId = transactionId;
                }
                if (!online)
                {
                    RBA_API.AddTagParam(MESSAGE_ID.MESSAGE_104, 0x0D1004, "0");
                }
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P104_REQ_CONTROL, "00");
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P104_REQ_DPL_IDLE, "0");
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P104_REQ_DPL_INSERT, "0");

                RBA_API.AddTagParam(MESSAGE_ID.MESSAGE_104, 0x8A, "05");

                myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_104, 0);
                
            }
            else
            {
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P222_RES_CARD_TX, "EE");
                myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P225_RES_MSG_TX, "Declined");

                ProcessAuthResponse(transactionId, "000000");
            }
            
        }

        /// <summary>
        /// Two hex digits per byte. For example, 0A1F becomes {0x0A, 0x1F}, an empty string gives
        /// an empty array, and an odd length throws.
        /// </summary>
        private static byte[] StringToByteArrayFastest(string hex)
        {
            if (hex.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                arr[i] = (byte)((BinaryUtil.GetHexVal(hex[i << 1]) << 4) + (BinaryUtil.GetHexVal(hex[(i << 1) + 1])));
            }


            return arr;
        }

        /// <summary>
        /// Parses one- or two-byte tag ids. For example, 8A gives 0x8A and 9F27 gives (0x9F
        /// &lt;&lt; 8) | 0x27 = 0x9F27. Digits after the fourth are ignored, and an empty key
        /// passes the parity check but throws on the first index.
        /// </summary>
        private static int GetHexValOfEmvTagIdStr(string emvTagIdStr)
        {
            int retVal = 0;

            if (emvTagIdStr.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            retVal = ((BinaryUtil.GetHexVal(emvTagIdStr[0]) << 4) + (BinaryUtil.GetHexVal(emvTagIdStr[1])));
            if (emvTagIdStr.Length > 2)
            {
                retVal = retVal << 8;
                retVal = retVal | (((BinaryUtil.GetHexVal(emvTagIdStr[2]) << 4) + (BinaryUtil.GetHexVal(emvTagIdStr[3]))));
            }
            return retVal;
        }

        /// <summary>
        /// Trims trailing '0' characters and then adds one back if the length is odd. For example,
        /// ABC000 becomes ABC and then ABC0, and 1230 becomes 123 and then 1230.
        /// </summary>
        private string CleanTagFF21(string tagValue)
        {
            string retVal = tagValue;
            retVal = retVal.TrimEnd('0');

            //if we are a multiple of 2 leave it be, if not pad the end with a "0"
            if (retVal.Length % 2 != 0)
            {
                retVal = retVal + "0";
            }

            return retVal;
        }

        /// <summary>
        /// Fields taken from the colon-separated encrypted block. The field that trackId does not
        /// select stays null.
        /// </summary>
        private struct DukptInfo {
            public string encryptedTrack1;
            public string encryptedTrack2;
            public string encryptedKsn;
            public int trackId;

        }

        /// <summary>
        /// Field 0 is the KSN, field 1 the track id, and field 3 the encrypted track. For example,
        /// K:2:x:DATA gives KSN K and track2 DATA. Ids 1, 3 and 4 fill track1, and a non-numeric id
        /// throws FormatException.
        /// </summary>
        private DukptInfo ParseEncryptedInfo(String rawEncryptedInfo)
        {
            DukptInfo encryptedInfo = new DukptInfo();
            pinpadLogger("encrypted info found");
            char[] delimiterChars = { ':' };
            string[] tokenizedEncryptedData = rawEncryptedInfo.Split(delimiterChars);
            encryptedInfo.encryptedKsn = tokenizedEncryptedData[0];
            encryptedInfo.trackId = System.Convert.ToInt32(tokenizedEncryptedData[1]);
            if (encryptedInfo.trackId == 2)
            {
                encryptedInfo.encryptedTrack2 = tokenizedEncryptedData[3];
            }
            if ((encryptedInfo.trackId == 1) || (encryptedInfo.trackId == 4) || (encryptedInfo.trackId == 3))
            {
                encryptedInfo.encryptedTrack1 = tokenizedEncryptedData[3];
            }

            return encryptedInfo;
        }

        /// <summary>
        /// Reads the cardholder first and last names from device variables 000406 and 000407, then
        /// raises one auth event chosen by entryMode and encryption. Any entry mode other than
        /// Swiped or Keyed is treated as NFC MSD.
        /// </summary>
        private void ProcessNonEmvTrans(bool encryptedDataFound, string tempTrack1Data, string tempTrack2Data, string tempKsn = "", string ccNumber = "", string ccExp = "", string cvv = "")
        {
            
            String fName = "";
            String lName = "";                   
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P29_REQ_VARIABLE_ID, "000406");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_29, 0);
            if (myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P29_RES_STATUS) == "2")
            {
                fName = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P29_RES_VARIABLE_DATA);
            }

            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P29_REQ_VARIABLE_ID, "000407");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_29, 0);
            if (myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P29_RES_STATUS) == "2")
            {
                lName = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P29_RES_VARIABLE_DATA);
            }

            String paymentType = "";
            if (entryMode == TransEntryMode.Swiped)
            {
                // A swipe after at least one chip error is a fallback swipe. It is labelled by the
                // last fallback type, so CNSUP gives swiped_emv_fallback.
                if (emvFallBackCount > 0)
                {
                    if (currentFallBackType == FallBackType.NoMatchingAid)
                    {
                        paymentType = "swiped_emv_fallback";
                    }
                    else
                    {
                        paymentType = "swiped_emv_fallback_error";
                    }
                }
                else
                {
                    paymentType = "swiped";
                }
                if (encryptedDataFound)
                {
                    swipedAuthRequested(tempTrack1Data, tempTrack2Data, tempKsn, fName, lName, paymentType);
                }
                else
                {
                    unencryptedSwipedAuthRequested(tempTrack1Data, tempTrack2Data, paymentType);
                }

            }
            else if (entryMode == TransEntryMode.Keyed)
            {
                paymentType = "keyed";
                if (encryptedDataFound)
                {
                    keyedAuthRequested(tempTrack1Data, tempTrack2Data, tempKsn, fName, lName);
                }
                else
                {
                    // The unencrypted keyed event gets the card number, the expiry and the CVV
                    // split out in HandleNonEMVAuthRequest, not the track strings.
                    unencryptedKeyedAuthRequested(ccNumber, ccExp, cvv);
                }
            }
            else
            {
                paymentType = "nfc_msd";

                if (encryptedDataFound)
                {
                    NfcMsdAuthRequested(tempTrack1Data, tempTrack2Data, tempKsn, fName, lName);
                }
                else
                {
                    unencryptedNfcMsdAuthRequested(tempTrack1Data, tempTrack2Data);
                }

            }
            // The events above return before these flags are set, so a host that answers
            // synchronously from inside the event still sees the old values.
            curTransProgress = TransProgress.Complete;
            transactionInProgress = true;
        }

        /// <summary>
        /// Answers the message 50 request with the auth code, today's date as yyMMdd, and the pin
        /// pad serial and POS transaction number stored from the request. Afterwards it resets the
        /// transaction unless an approved sale still has to capture a signature on the device.
        /// </summary>
        private void ProcessAuthResponse(String transactionId = "", String authCode = "000000", Boolean wasApproved = false)
        {
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P50_RES_AUTHORIZATION, authCode);
            // Pads the serial on the left to 8 characters and stores the padded value back. For
            // example, 12345 becomes 00012345, and serials of 8 or more characters are left as
            // they are.
            int padSerialSize = 8 - pinPadSerial.Length;
            string serialPad = "";
            if (padSerialSize > 0)
            {
                serialPad = new String('0', padSerialSize);
            }
            pinPadSerial = serialPad + pinPadSerial;
            var date = DateTime.Now;
            var authDate = date.ToString("yyMMdd");//print YYMMDD value
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P50_RES_AUTHORIZATION_DATE, authDate);
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P50_RES_PIN_PAD, pinPadSerial);
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P50_RES_POS_TRANSACTION_NUM, POSTransactionId);
            //Send the response
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_50, 0);
            pinpadLogger("50. response sent!");
            if (transactionId != "")
            {
                transactionIdInProgress = transactionId;
            }
            // When the sale is approved on a device set up for signatures, the reset is left to
            // HandleSignatureReceived, so the signature message can still be tied to this
            // transaction.
            if (!IsDeviceConfiguredToCaptureElectronicSignature() || !wasApproved)
            {
                //without this reset if no signature is caught on the term the reset transaction does not occur in the base act.
                ResetTransaction();
            }
            
        }

        /// <summary>
        /// Takes the second '^'-separated field and splits it on backslash. For example,
        /// B1^DOE\JOHN^X gives {DOE, JOHN}. With no '^' the indexing throws.
        /// </summary>
        private String[] GetNameFromMaskedTrack1(String maskedTrack1)
        {
            char[] delimiterChars1 = { '^' };
            char[] delimiterChars2 = { '\\' };

            String tempString = maskedTrack1.Split(delimiterChars1)[1];

            return tempString.Split(delimiterChars2);
        }


        /// <summary>
        /// Sends message 20 with the sign prompt and the SIGN.K3Z image. The captured signature
        /// comes back later as an unsolicited message 20 and is handled by HandleSignatureReceived.
        /// </summary>
        public void RequestSignature()
        {
            if (IsDeviceCapableOfElectronicSignature())
            {
                if (IsDeviceConfiguredToCaptureElectronicSignature())
                {
                    myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P126_REQ_IMAGE_INDEX, RBATextPrompt.PleaseSign.ToString());
                    myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P127_REQ_IMAGE_ID, "SIGN.K3Z");
                    myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_20, 0);
                }
                else
                {
                    throw new TerminalConfigOptionException("Device Not Configured to Capture Electronic Signature");
                }
            }
            else
            {
                throw new TerminalCapabilityException("Device Can Not Capture Electronic Signature");
            }  
        }

        /// <summary>
        /// Sends message 29 for the given variable id and returns its data only when the status is
        /// 2. Otherwise it returns an empty string.
        /// </summary>
        private string GetDeviceVariable(string var)
        {
            var value = "";
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P29_REQ_VARIABLE_ID, var);
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_29, 0);
            if (myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P29_RES_STATUS) == "2")
            {
                value = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P29_RES_VARIABLE_DATA);
            }

            return value;
        }

        /// <summary>
        /// Variable 712 gives the number of blocks, and blocks 700 upwards hold the data. For
        /// example, a count of 3 reads 700, 701 and 702 and joins them. An unreadable count gives
        /// an empty string, which Int32.Parse rejects.
        /// </summary>
        private String GetSignatureFromTerminal()
        {
            var image = "";
            var sigString = "";
            //get num of data records for 700 record.
            int numDataRecords = Int32.Parse(GetDeviceVariable("712"));
            pinpadLogger("Num blocks " + numDataRecords.ToString());
            if (numDataRecords != 0)
            {
                //loop to get all the values from the data records
                for (int i = 0; i < numDataRecords; i++)
                {
                    var varId = 700 + i;
                    var tempRes = GetDeviceVariable(varId.ToString());
                    pinpadLogger(" block " + i + " +1 :" + tempRes);
                    sigString += tempRes;
                }
                
                if (sigString != "")
                {
                    pinpadLogger("full sig  " + sigString);
                    byte[] ascii3ByteArray = System.Text.Encoding.ASCII.GetBytes(sigString);
                    // The joined ASCII text is converted to an image string. When the count is 0
                    // or every block is empty, the method returns an empty string and
                    // signatureCaptured is not raised.
                    image = ConvertSignature.From3ByteACIIToPNG(ascii3ByteArray);
                    pinpadLogger("Hex Signature " + image);
                }
                   
            }
            return image;
        }

        /// <summary>
        /// Marks the card result AA and passes wasApproved as true, so ProcessAuthResponse keeps
        /// the transaction open when a signature is still to be captured on the device.
        /// </summary>
        public void SendAuthApproved(String transactionId, String authCode)
        {
            //needs to be set to AA
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P222_RES_CARD_TX, "AA");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P225_RES_MSG_TX, "Approved");
            ProcessAuthResponse(transactionId, authCode, true);
        }

        /// <summary>
        /// Entry point for every unsolicited terminal message. Messages 9, 10, 19, 20, 24, 25, 50,
        /// 102, 103 and 105 go to handlers, and most others are only logged or ignored.
        /// </summary>
        private void PinpadHandler(MESSAGE_ID msgID)
        {
            pinpadLogger("Unsolicited Received Message ID: " + msgID + "\n");
            switch (msgID)
            {
                case MESSAGE_ID.MESSAGE_0:
                    pinpadLogger("P00_RES_REASON_CODE: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P00_RES_REASON_CODE));
                    break;
                case MESSAGE_ID.MESSAGE_4:
                    pinpadLogger("Set payment type");
                    pinpadLogger("amount set " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P4_RES_AMOUNT));
                    pinpadLogger("force payment type set " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P4_RES_FORCED_PAYMENT_TYPE));
                    pinpadLogger("payment type set " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P4_RES_PAYMENT_TYPE));
                    pinpadLogger("flag 27 pin requested  " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P27_PIN_FLAG));
                    break;
                case MESSAGE_ID.MESSAGE_50:
                    //P50 IS NON EMV ONLINE REQUEST
                    HandleNonEMVAuthRequest();
                    break;
                case MESSAGE_ID.MESSAGE_9:
                    HandleCardInsertionChange();
                    break;
                case MESSAGE_ID.MESSAGE_10:
                    HandleDeviceReset();
                    break;
                case MESSAGE_ID.MESSAGE_11:
                    pinpadLogger("Status card inserted");
                    break;
                case MESSAGE_ID.MESSAGE_12:
                    //Unsolicited RSA UPDATE DISPLAY with new values
                    //SHOULD NOT BE USED
                    break;
                case MESSAGE_ID.MESSAGE_13:
                    //Unsolicited RSA UPDATE cash register amount                        
                    //SHOULD NOT BE USED
                    break;
                case MESSAGE_ID.MESSAGE_14:
                    //Unsolicited RSA UPDATE cash register/POS amount                        
                    //SHOULD NOT BE USED
                    break;
                case MESSAGE_ID.MESSAGE_15:
                    //Unsolicited RSA PPAD UPDATE button or list state                        
                    //SHOULD NOT BE USED
                    break;
                case MESSAGE_ID.MESSAGE_16:
                    //Unsolicited RSA PPAD SIGNAL event to cash register
                    //SHOULD NOT BE USED
                    break;
                case MESSAGE_ID.MESSAGE_17:
                    //Unsolicited RSA UPDATE cash register selection                       
                    //SHOULD NOT BE USED
                    break;
                case MESSAGE_ID.MESSAGE_18:
                    //Unsolicited RSA PPAD UPDATE item state
                    //SHOULD NOT BE USED
                    break;
                case MESSAGE_ID.MESSAGE_19:
                    //Unsolicited Check NonEMV Input Request
                    HandleCheckNonEMVInputRequest();
                    break;
                case MESSAGE_ID.MESSAGE_20:
                    HandleSignatureReceived();
                    break;
                case MESSAGE_ID.MESSAGE_21:
                     pinpadLogger("P21_RES_EXIT_TYPE: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P21_RES_REASON));
                     pinpadLogger("P21_RES_INPUT_DATA: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P21_RES_PROFILABLE_NBR));
                    break;
                case MESSAGE_ID.MESSAGE_22:
                    break;
                case MESSAGE_ID.MESSAGE_23:
                     pinpadLogger("P23_RES_EXIT_TYPE: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P23_RES_EXIT_TYPE));
                     // Track, PIN and account values are logged only as lengths through
                     // MaskForLog. Status fields are logged as they are.
                     pinpadLogger("P23_RES_TRACK1: " + MaskForLog(myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P23_RES_TRACK1)));
                     pinpadLogger("P23_RES_TRACK2: " + MaskForLog(myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P23_RES_TRACK2)));
                     pinpadLogger("P23_RES_TRACK3: " + MaskForLog(myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P23_RES_TRACK3)));
                     pinpadLogger("P23_RES_CARD_SOURCE: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P23_RES_CARD_SOURCE));
                    break;
                case MESSAGE_ID.MESSAGE_24:
                    HandleFormEntry();
                    break;
                case MESSAGE_ID.MESSAGE_25:
                    //Unsolicited RSA Deliver T&CS                       
                    HandleTermsAndConditions();
                    break;
                case MESSAGE_ID.MESSAGE_26:
                    //Unsolicited RSA Field Status Command Response                       
                    //SHOULD NOT BE USED
                    break;
                case MESSAGE_ID.MESSAGE_27:
                     pinpadLogger("P27_RES_EXIT_TYPE: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P27_RES_EXIT_TYPE));
                     pinpadLogger("P27_RES_DATA_INPUT: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P27_RES_DATA_INPUT));
                    break;
                case MESSAGE_ID.MESSAGE_28:
                    //Unsolicited RSA List Build Command Response                       
                    //SHOULD NOT BE USED
                    break;
                case MESSAGE_ID.MESSAGE_29:
                    var Pstatus = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P29_RES_STATUS);
                    var P29_Val = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P29_RES_VARIABLE_DATA);
                    var P29ID = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P29_RES_VARIABLE_ID);
                     pinpadLogger("P29_RES_STATUS: " + Pstatus);
                     pinpadLogger("P29_RES_VARIABLE_DATA: " + P29_Val);
                     pinpadLogger("P29_RES_VARIABLE_ID: " + P29ID);
                    break;
                case MESSAGE_ID.MESSAGE_31:
                     pinpadLogger("P31_RES_STATUS: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P31_RES_STATUS));
                     pinpadLogger("P31_RES_PIN_DATA: " + MaskForLog(myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P31_RES_PIN_DATA)));
                    break;
                case MESSAGE_ID.MESSAGE_101:
                     pinpadLogger("M33_01 hit!");
                    break;
                case MESSAGE_ID.MESSAGE_102:
                    HandleEMVCardRead(msgID);
                    break;
                case MESSAGE_ID.MESSAGE_103:
                    HandleEMVAuthRequest(msgID);                   
                    break;
                case MESSAGE_ID.MESSAGE_104:
                    //process return for updated emv tags during P0 process command
                    break;
                case MESSAGE_ID.MESSAGE_105:
                    HandleEMVConfirmation(msgID);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handles a non-EMV online request (message 50). It stores the serial and POS number for
        /// the reply, decodes the swipe data, sets the entry mode from the data-source letter and
        /// raises the auth event through ProcessNonEmvTrans.
        /// </summary>
        private void HandleNonEMVAuthRequest()
        {
            pinpadLogger("P50_REQ_ACCQUIRING_BANK: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_ACQUIRING_BANK));
            pinpadLogger("P50_REQ_MERCHANT_NUMBER: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_MERCHANT_NBR));
            pinpadLogger("P50_REQ_STORE: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_STORE));
            pinPadSerial = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_PIN_PAD);
            pinpadLogger("P50_REQ_PIN_PAD: " + pinPadSerial);
            pinpadLogger("P50_REQ_STANDARD_INDUSTRY_CLASSIFICAION: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_STANDARD_INDUSTRY_CLASSIFICAION));
            pinpadLogger("P50_REQ_CURRENCY_TYPE: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_CURRENCY_TYPE));
            pinpadLogger("P50_REQ_ZIP_CODE: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_ZIP_CODE));
            pinpadLogger("P50_REQ_TIME_ZONE_DIFF_FROM_GMT: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_TIME_ZONE_DIFF_FROM_GMT));
            pinpadLogger("P50_REQ_TRANSACTION_CODE: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_TRANSACTION_CODE));
            var posPinPad = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_POS_PIN_PAD_SERIAL_NBR);
            pinpadLogger("P50_REQ_PIN_PAD_SERIAL_NUM: " + posPinPad);
            POSTransactionId = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_POS_TRANSACTION_NBR);
            pinpadLogger("P50_REQ_POS_TRANSACTION_NUM: " + POSTransactionId);
            var dataSource = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_ACCEPTANCE_DATA_SOURCE);
            pinpadLogger("P50_REQ_ACC_DATA_SOURCE: " + dataSource);
            string tempSwipeData = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_MAGSTRIPE_INFO);
            pinpadLogger("P50_REQ_MAG_SWIPE_INFO: " + MaskForLog(tempSwipeData));
            pinpadLogger("P50_REQ_PIN_LENGTH: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_PIN_LENGTH));
            pinpadLogger("P50_REQ_PIN_BLOCK: " + MaskForLog(myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_PIN_BLOCK)));
            pinpadLogger("P50_REQ_PIN_KEY_SET_IDENTIFIER: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_PIN_KEY_SET_IDENTIFIER));
            pinpadLogger("P50_REQ_PIN_DEVICE_ID: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_PIN_DEVICE_ID));
            pinpadLogger("P50_REQ_PIN_ENCRYPTION_COUNTER: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_PIN_ENCRYPTION_COUNTER));
            pinpadLogger("P50_REQ_TRANSACTION_AMOUNT: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P50_REQ_TRANSACTION_AMOUNT));

            var encryptedDataFound = false;
            var track1 = "";
            var track2 = "";
            var ksn = "";
            var ccNum = "";
            var ccCvv = "";
            var ccExp = "";
            // Data containing none of ';', '=' or '^' is treated as an encrypted colon-separated
            // block. Data with any of them is treated as clear track text.
            if ((tempSwipeData.IndexOf(';') < 0) && (tempSwipeData.IndexOf('=') < 0) && (tempSwipeData.IndexOf('^') < 0))
            {
                encryptedDataFound = true;
                DukptInfo encNfcDataInfo = ParseEncryptedInfo(tempSwipeData);
                ksn = encNfcDataInfo.encryptedKsn;
                track1 = encNfcDataInfo.encryptedTrack1;
                track2 = encNfcDataInfo.encryptedTrack2;
            }
            else
            {
                //Swipe data is unEncrypted
                var delimiterChar = '\u001C';
                String[] tempTrackData;
                switch (dataSource)
                {
                    case "T":
                        // For source T the data is card=YYMM=CVV, and exactly three parts are
                        // required. For example, N=2512=123 gives card N, expiry 1225 (month
                        // first) and CVV 123.
                        tempTrackData = tempSwipeData.Split('=');
                        ccNum = tempTrackData[0];
                        if (tempTrackData.Length != 3)
                        {
                            throw new TerminalDataException("Expected Expiration Date and CVV in Track 2");
                        }
                        if (tempTrackData[1].Length < 4)
                        {
                            throw new TerminalDataException("Length of Expiration Date received from Terminal is incorrect");
                        }
                        ccExp = tempTrackData[1].Substring(2, 2) + tempTrackData[1].Substring(0, 2);
                        ccCvv = tempTrackData[2];
                        break;
                    case "H":
                    case "X":
                    case "h":
                        track1 = "%" + tempSwipeData + "?";
                        break;
                    case "d":
                    case "D":
                        track2 = ";" + tempSwipeData + "?";
                        break;
                    case "b":
                    case "B":
                    case "R":
                        // Tracks are separated by the 0x1C character. A part is kept only when it
                        // is longer than 2 characters, and it is wrapped in the usual start and
                        // end sentinels.
                        tempTrackData = tempSwipeData.Split(delimiterChar);
                        if (tempTrackData[0].Length > 2)
                        {
                            track1 = "%" + tempTrackData[0] + "?";
                        }
                        if ((tempTrackData.Length > 1) && (tempTrackData[1].Length > 2))
                        {
                            track2 = ";" + tempTrackData[1] + "?";
                        }
                        break;
                }
            }

            // The progress moves to WaitingForGatewayResult before the data-source letter is
            // checked, so an unsupported letter throws with the progress already changed.
            curTransProgress = TransProgress.WaitingForGatewayResult;

            // Upper-case H, D and B mean swiped; R, X and T mean keyed; lower-case h, d and b mean
            // contactless MSD. Any other letter throws TerminalDataException.
            if (((dataSource == "H") || (dataSource == "D") || (dataSource == "B")))
            {
                entryMode = TransEntryMode.Swiped;
            }
            else if (((dataSource == "R") || (dataSource == "X") || (dataSource == "T")))
            {
                entryMode = TransEntryMode.Keyed;
            }
            else if (((dataSource == "h") || (dataSource == "d") || (dataSource == "b")))
            {
                entryMode = TransEntryMode.NfcMsd;
            }
            else
            {
                throw new TerminalDataException("Terminal Returned Unsupported Entry Mode " + dataSource);
            }

            ProcessNonEmvTrans(encryptedDataFound, track1, track2, ksn, ccNum, ccExp, ccCvv);
            // Cleared only after the auth event has returned, so ProcessNonEmvTrans still sees the
            // count when it picks a fallback label.
            emvFallBackCount = 0;
            
            
        }

        //Base Class should handle updating the gateaway.
        private void HandleEMVConfirmation(MESSAGE_ID msgID)
        {

            // Handles the chip's final result (message 105). It collects the tags into a
            // TAG:VALUE; string, looks for chip rejection, ATM-only cards, cancel and error texts,
            // and then either counts a read error or reports the outcome to the host.
            string temp = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P33_05_RES_STATUS);
            pinpadLogger("P33_05_RES_STATUS: " + temp);
            pinpadLogger("P33_05_RES_EMVH_CURRENT_PACKET_NBR: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P33_05_RES_EMVH_CURRENT_PACKET_NBR));
            pinpadLogger("P33_05_RES_EMVH_PACKET_TYPE: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P33_05_RES_EMVH_PACKET_TYPE));
            string hexString = "";
            var atmOnlyCardFound = false;
            byte[] val = new byte[1];
            if (temp == "E")
            {
                pinpadLogger(" ERROR RECEIVED");
            }
            var icrResultedInError = false;
            var restartTransaction = false;
            var cancelReceived = false;
            var icrRejected = false;
            int paramLen;
            while ((paramLen = RBA_API.GetTagParamLen(msgID)) > 0)
            {
                int tagId = RBA_API.GetTagParam(msgID, out val);
                string tempVal = BinaryUtil.ByteArrayToHexString(val);
                // A tag 1003 value of 44 or 45 marks a rejection by the card. The tag itself is
                // left out of the collected string by the non-EMV filter further down.
                if (tagId == 0x1003)
                {
                    pinpadLogger("tagId 1003 found value " + tempVal);
                    if ((tempVal.CompareTo("44") == 0) || (tempVal.CompareTo("45") == 0))
                    {
                        pinpadLogger("ouch rejected by ICC");
                        icrRejected = true;
                    }
                    else
                    {
                        pinpadLogger("Accpeted by ICC rejoyce");
                    }
                }
                if (tagId == 0x95)
                {
                    pinpadLogger("tagId 95 found value " + tempVal);
                    byte[] aipArray;
                    try
                    {
                        aipArray = StringToByteArrayFastest(tempVal);

                    }catch (Exception e)
                    {
                        throw new TerminalDataException("Received Invalid EMV Tag 95 from Terminal");
                    }
                    
                    // Needs at least two bytes, because the ATM-only flag 0x10 is tested in the
                    // second byte. For example, a second byte of 0x18 sets atmOnlyCardFound.
                    if (aipArray.Length < 2) { 
                        throw new TerminalDataException("Received Invalid EMV Tag 95 from Terminal: Missing Data");
                    }
                    //ATM AIP Flag
                    byte atmCardFlag = 0x10;
                    byte aipFlagByte = aipArray[1];
                    if ((aipFlagByte & atmCardFlag) == atmCardFlag)
                    {
                        pinpadLogger("atm only card detected");
                        atmOnlyCardFound = true;
                    }
                } 
                // Tag 1010 carries ASCII error text padded with nulls. The switch sets
                // icrResultedInError each time this tag appears, so if there is more than one, the
                // last one decides.
                if (tagId == 0x1010)
                {
                    char[] nullChar = { '\0' };
                    var error = System.Text.Encoding.ASCII.GetString(val).Trim(nullChar);
                    if (error == "CAN")
                    {
                        cancelReceived = true;
                    }
                    pinpadLogger(" Error  message " + error);
                    //set for error messages intended to cause a cancel
                    switch (error)
                    {
                        // CRPRE only suppresses the chip-decline event further down. It does not
                        // count as a read error.
                        case "CRPRE":
                            //a cancel error base on a cap key press the base handles that on a cap key press
                            restartTransaction = true;
                            break;
                        case "CDIVN":
                            //DIV N Error  tells framework error occurred and we will start the payment process again
                            currentFallBackType = FallBackType.Error;
                            icrResultedInError = true;
                            break;
                        case "CABLK":
                            //prevents a timeout from appearing
                            icrResultedInError = false;
                            break;
                        case "T2CF":
                            currentFallBackType = FallBackType.Error;
                            //Track2 Framework error
                            icrResultedInError = true;
                            break;
                        case "CNSUP":
                            currentFallBackType = FallBackType.NoMatchingAid;
                            icrResultedInError = true;
                            //CARD NOT SUPPORTED ERROR FALLBACK TO msr
                            break;
                        case "CDIV":
                            currentFallBackType = FallBackType.Error;
                            icrResultedInError = true;
                            //DIV error
                            break;
                        case "FATAL":
                            //cancel coming
                            icrResultedInError = false;
                            break;
                        default:
                            icrResultedInError = false;
                            break;
                    }
                }
                /////////
                //Non  EMV Tag are skipped
                /////////
                if (tagId.ToString("X2").Length > 2)
                {
                    // For a two-byte tag the high byte must have its low five bits all set, as in
                    // 0x9F27, where 0x9F & 0x1F = 0x1F. Otherwise, as in 0x1003 (0x10), the tag is
                    // logged and left out of the string.
                    int n1 = (tagId & 0xFF00) >> 8;

                    if ((n1 & 0x1F) != 0x1F)
                    {
                        int n2 = n1 & 0x1F;
                        pinpadLogger(" non EMV tag " + tagId.ToString("X2") + "first Byte " + n1.ToString("X2") + " temp int " + n2.ToString("X2"));
                        continue;
                    }
                }

                // FF21 values are trimmed with CleanTagFF21 before they go into the string sent to
                // the host.
                if (tagId.ToString("X2") == "FF21")
                {
                    tempVal = CleanTagFF21(tempVal);
                }

                hexString = hexString + tagId.ToString("X2") + ":" + tempVal + ";";

                pinpadLogger("TAG ID = " + tagId.ToString("X2") + " Tag Param Length = " + paramLen + " TagData = " + tempVal);
                
            }
            // A read error ends the handling here: the count goes up, and either fallback or a
            // retry notice is raised. The tag parameters are not reset on this path, and no
            // outcome events are raised.
            if (icrResultedInError)
            {
                emvFallBackCount++;
                //go to fallback to msr if supported once the max read errors are reached
                if ((emvFallBackCount >= maxCardReadErrorsBeforeFallback) && (emvFallBackToMsr != null))
                {
                    // Raised on the third consecutive error, but only if a handler is attached.
                    // Without one, emvCardReadError is raised with 0 remaining, and later errors
                    // pass negative numbers.
                    emvFallBackToMsr();           
                    return;
                }
                else
                {
                    if (emvCardReadError != null)
                    {
                        emvCardReadError(maxCardReadErrorsBeforeFallback - emvFallBackCount);
                    }

                }
                    
                
                pinpadLogger("emvFallBack count = " + emvFallBackCount.ToString());
                //we need to break out and clear our ICR rejected flag
                return;
            }
            // Clears the tag parameters read from this message before the host events run and
            // perhaps send new messages.
            RBA_API.ResetParam(PARAMETER_ID.NONE);
            //handle cancels
            if (cancelReceived)
            {
                // A cancel overrides the rejection checks below, but the tag update and the
                // chip-approval event can still follow.
                transactionCancelled();
            }
            else if (icrRejected)
            {
                //ICR declines happen after an send online auth response
                //the connection with the bridge stays open and thus the auth response above upate the state back to waiting for gateway result
                //so if we are still WFGR we will never know. 

                if (currentTransSuccessful)
                {
                    //the gateway has an executed transaction that needs to be voided.
                    voidTransactionRequested("icc_rejected");
                }
                else
                {
                    //only call chip decline if we have not received a successful response
                    if (!restartTransaction)
                    {
                        transactionDeclinedByChipPriorToAuthRequest();
                    }
                }
            }
            // Without a transaction id from an auth response there is nothing to update. When a
            // signature will be captured on the device, the tags are held until
            // HandleSignatureReceived.
            if (currentTransactionId != "")
            {
                if (emvSignatureRequired && IsDeviceConfiguredToCaptureElectronicSignature())
                {
                    pinpadLogger("sig requred device collects sig");
                    transactionConfirmEmvTags = hexString;
                }
                else
                {
                    pinpadLogger("sig not requred or device doesn't collects sig");
                    updateTransactionRequested(hexString);
                }
            }
            // The chip accepted, and the gateway approval recorded by SendEmvAuthResponse stands,
            // so the approval is confirmed to the host.
            if (!icrRejected)
            {
                if (currentTransSuccessful)
                {
                    transactionApprovedByChipPostAuthRequest();
                }
            }
            // ATM-only cards show a card-not-accepted message for 5 seconds and leave the progress
            // unchanged. Every other outcome marks the transaction Complete.
            if (atmOnlyCardFound)
            {
                DisplayCustomMessage(RBATextPrompt.CardNotAccepted.ToString(), 5);                
            } else
            {
                curTransProgress = TransProgress.Complete;
            }
        }


        private void HandleEMVAuthRequest(MESSAGE_ID msgID)
        {            
            // Handles the chip's online auth request (message 103). It builds the tag string,
            // works out the CVM from tag 9F34, takes PIN data from tag 99 and raises the encrypted
            // or unencrypted EMV auth event.
            string temp = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P33_03_REQ_STATUS);
            pinpadLogger("P33_03_REQ_STATUS: " + temp);
            pinpadLogger("P33_03_REQ_EMVH_CURRENT_PACKET_NBR: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P33_03_REQ_EMVH_CURRENT_PACKET_NBR));
            pinpadLogger("P33_03_REQ_EMVH_PACKET_TYPE: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P33_03_REQ_EMVH_PACKET_TYPE));
            byte[] val = new byte[1];
            if (temp == "E")
            {
                pinpadLogger(" ERROR RECEIVED");
            }
            string hexString = "";
            // Starts as none on every request, so a request without tag 9F34 goes out with CVM
            // none.
            CVM = "none";
            byte noCvmByte = 0x4;
            byte plaintextPinByte = 0x01;
            byte offlinePinCheck = 0x03;
            byte offlinePinAndPaperCheck = 0x05;
            byte aipCvmByte = 0x1F;
            byte onlinePinCheck = 0x02;
            byte paperCheck = 0x1E;
            byte confirmationCheck = 0x1F;
            byte noCvmCode = 0x3F;
            string tagValueHex = "";
            string pinData = "";
            int paramLen;
            while ((paramLen = RBA_API.GetTagParamLen(msgID)) > 0)
            {
                int tagId = RBA_API.GetTagParam(msgID, out val);
                // Tag 99 copies it into pinData, and it is masked in the log below.
                tagValueHex = BinaryUtil.ByteArrayToHexString(val);
                // The same filter as in HandleEMVConfirmation: two-byte tags whose high byte lacks
                // the 0x1F pattern are skipped before any other check, so they never reach
                // hexString.
                if (tagId.ToString("X2").Length > 2)
                {
                    int n1 = (tagId & 0xFF00) >> 8;
                    
                    if ((n1  & 0x1F) != 0x1F)
                    {
                        int n2 = n1 & 0x1F;
                        pinpadLogger(" non EMV tag " + tagId.ToString("X2") + "first Byte " + n1.ToString("X2") + " temp int " + n2.ToString("X2"));
                        continue;
                    }
                }
                if (tagId.ToString("X2") == "9F34")
                {
                    if (val.Length < 3)
                    {
                        throw new TerminalDataException("Invalid CVM Data Returned from Terminal");
                    }
                    // Only the low five bits of the first byte choose the method. For example,
                    // 0x5E masks to 0x1E, which gives signature and sets emvSignatureRequired.
                    // 0x04 and 0x01 both map to offline_pin.
                    byte currentCvmChecks = Convert.ToByte(val[0] & aipCvmByte);
                    if (currentCvmChecks == noCvmByte || currentCvmChecks == plaintextPinByte)
                    {
                        CVM = "offline_pin";
                    }
                    else if (currentCvmChecks == offlinePinCheck || currentCvmChecks == offlinePinAndPaperCheck)
                    {
                        CVM = "offline_pin_signature";
                        emvSignatureRequired = true;
                    }
                    else if (currentCvmChecks == onlinePinCheck)
                    {
                        CVM = "online_pin";
                    }
                    else if (currentCvmChecks == paperCheck)
                    {
                        emvSignatureRequired = true;
                        CVM = "signature";
                    }                    
                    // Applied after the mapping above. A masked code of 0x1F, or a third byte of
                    // 1, turns the CVM back to none, while emvSignatureRequired keeps any true
                    // value it already got.
                    if (currentCvmChecks == confirmationCheck || currentCvmChecks == noCvmCode || val[2] == 1)
                    {
                        CVM = "none";
                    }                    
                    
                }
                if (tagId.ToString("X2") == "99")
                {
                    pinData = tagValueHex;
                }                
                if (tagId.ToString("X2") == "FF21")
                {
                    tagValueHex = CleanTagFF21(tagValueHex);
                }

                hexString = hexString + tagId.ToString("X2") + ":" + tagValueHex + ";";
                pinpadLogger("TAG ID = " + tagId.ToString("X") + " Tag Param Length = " + paramLen + " TagData = " + MaskForLog(tagValueHex));


            }
            
            // Set before the event is raised, so CancelTransactionBeforeAuth called from inside
            // the event already refuses to cancel.
            curTransProgress = TransProgress.WaitingForGatewayResult;

            // The choice depends on whether HandleEMVCardRead found an FF21 block. The unencrypted
            // event sends the cached tracks; the encrypted event sends track2 and the KSN.
            if (unEncryptedDataCached)
            {
                emvUnencryptedAuthRequested(track1Data, track2Data, CVM, "emv_icc", hexString, pinData);
            }
            else
            {
                emvAuthRequested(track2Data, Ksn, CVM, "emv_icc", hexString, pinData);
            }
            transactionInProgress = true;
            // The parameters are reset only after the host event has returned.
            RBA_API.ResetParam(PARAMETER_ID.NONE);
        }

        /// <summary>
        /// Handles the chip card read (message 102). It marks an EMV transaction in progress,
        /// collects the PAN, expiry, name and track data, raises emvCardRead and then posts the
        /// stored amount again.
        /// </summary>
        private void HandleEMVCardRead(MESSAGE_ID msgID)
        {
            // A successful chip read ends any run of read errors, so a later swipe is no longer
            // labelled as a fallback.
            emvFallBackCount = 0;
            emvTransInprogress = true;
            entryMode = TransEntryMode.EmvContact;
            string temp = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P33_02_RES_STATUS);
            pinpadLogger("P33_02_RES_STATUS: " + temp);
            pinpadLogger("P33_02_RES_EMVH_CURRENT_PACKET_NBR: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P33_02_RES_EMVH_CURRENT_PACKET_NBR));
            pinpadLogger("P33_02_RES_EMVH_PACKET_TYPE: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P33_02_RES_EMVH_PACKET_TYPE));
            string expirationDate = "";
            byte[] val = new byte[1];
            if (temp == "E")
            {
                pinpadLogger(" ERROR RECEIVED");
            }

            string pan = "";
            string fName = "";
            string lName = "";
            string track2Equiv = "";
            string track1Equiv = "";
            var isEncryptedEmvCard = false;            

            int paramLen;
            while ((paramLen = RBA_API.GetTagParamLen(msgID)) > 0)
            {
                int tagId = RBA_API.GetTagParam(msgID, out val);
                string tempVal = BinaryUtil.ByteArrayToHexString(val);
                if (tagId.ToString("X") == "5A")
                {

                    pan = BinaryUtil.ByteArrayToHexString(val);
                    char[] splitChar = {'f'};
                    // Removes trailing lower-case 'f' characters from the hex PAN. For example,
                    // 12345f becomes 12345.
                    pan = pan.TrimEnd(splitChar);
                }
                
                if (tagId.ToString("X") == "57")
                {
                    
                    track2Equiv = tempVal;                                
                }
                if (tagId.ToString("X") == "FF21")
                {
                    DukptInfo encEmvDataInfo = new DukptInfo();
                    char[] nullChar = { '\0' };
                    tempVal = CleanTagFF21(tempVal);
                    pinpadLogger("encrypted info found");
                    // The FF21 bytes are read as ASCII text without the null padding, and
                    // ParseEncryptedInfo splits them to fill the KSN and the encrypted tracks.
                    encEmvDataInfo = ParseEncryptedInfo(System.Text.Encoding.ASCII.GetString(val).Trim(nullChar));
                    Ksn = encEmvDataInfo.encryptedKsn;
                    track1Data = encEmvDataInfo.encryptedTrack1;
                    track2Data = encEmvDataInfo.encryptedTrack2;
                    isEncryptedEmvCard = true;
                }
                if (tagId.ToString("X") == "5F24")
                {
                    expirationDate = tempVal;
                }
                if (tagId.ToString("X") == "5F20")
                {
                    var cardholderNameBytes = System.Text.Encoding.ASCII.GetString(val).Trim();
                    char[] splitChar = { '/' };
                    // The name is split on '/'. DOE/JOHN gives last name DOE and first name JOHN,
                    // DOE gives last name DOE only, and A/B/C keeps the whole text as the last
                    // name.
                    var names = cardholderNameBytes.Split(splitChar);
                    if (names.Length == 2)
                    {
                        lName = names[0];
                        fName = names[1];
                    }
                    else if (names.Length == 1)
                    {
                        fName = "";
                        lName = names[0];
                    }
                    else
                    {
                        fName = "";
                        lName = cardholderNameBytes;
                    }
                }
                pinpadLogger("TAG ID = " + tagId.ToString("X") + " Tag Param Length = " + paramLen + " TagData = " + MaskForLog(tempVal));
                

            }
            // Without FF21 the clear track2 equivalent is cached in track form. Every 'd'
            // separator becomes '='. For example, 1234d2512 becomes ;1234=2512?.
            if (!isEncryptedEmvCard)
            {
                track1Data = track1Equiv;
                track2Data = ";" + track2Equiv.Replace('d', '=') + "?";
                unEncryptedDataCached = true;
            }
            //invoke EMV card read delegate
            emvCardRead(pan, expirationDate, fName, lName);   

            // Posts the stored amount again so the chip flow can continue. This throws if the
            // terminal is not in COM_OPERATIONAL.
            DoRemainingPrepTestTransaction();

            RBA_API.ResetParam(PARAMETER_ID.NONE);
        }

        private void HandleTermsAndConditions()
        {
            String result = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P25_RES_SIGNATURE_ON_ACCEPT);
            pinpadLogger("P25_RES_SIGNATURE_ON_ACCEPT: " + result);
            String buttonReturned = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P25_RES_KEY_PRESSED);
            pinpadLogger("P25_RES_KEY_PRESSED: " + buttonReturned);
        }

        /// <summary>
        /// Handles a form response (message 24). It runs the pending custom-message callback once,
        /// sends message 15 with action 0 and then posts the stored amount again.
        /// </summary>
        private void HandleFormEntry()
        {
            String gotoOption = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P24_RES_EXIT_TYPE);
            pinpadLogger("P24_RES_EXIT_TYPE: " + gotoOption);
            String formNameIs = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P24_RES_FORM_NAME);
            pinpadLogger(" FORM NAME : " + formNameIs);
            pinpadLogger("P24_RES_BUTTON_STATE: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P24_RES_BUTTON_STATE));
            String buttonId = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P24_RES_BUTTON_ID);
            pinpadLogger("P24_RES_KEYID: " + buttonId);
            // We only show a custom message when we have posted amount rejected or some
            // other general information message.
            // The CLOSE button is the only button posted by our framework
            // at the end of a post message so we check for
            // that button press and in the case of our amount rejection message run
            // the amount rejection processing

            if (customMSGCall != null)
            {
                customMSGCall();
                customMSGCall = null;
            }

            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P15_REQ_ACTION, "0");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_15, 0);

            DoRemainingPrepTestTransaction();

        }

        /// <summary>
        /// When an auth is open, the held EMV tags and the signature go to the host together, even
        /// if the signature is empty. Otherwise only a non-empty signature is raised. A full reset
        /// follows in both cases.
        /// </summary>
        private void HandleSignatureReceived()
        {
            var result = GetSignatureFromTerminal();
            if (transactionInProgress)
            {
                updateTransactionRequested(transactionConfirmEmvTags, result);
            }
            else if (result != "")
            {
                signatureCaptured(result);
            }
            ResetTransaction();
        }

        /// <summary>
        /// Handles the terminal's check on a non-EMV read (message 19). It may block a swipe of a
        /// chip card through CheckEmvSwipe. Otherwise it accepts the read with mode B and tells the
        /// host when no amount has been posted yet.
        /// </summary>
        private void HandleCheckNonEMVInputRequest()
        {
            String tempStatus = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P19_REQ_ACCOUNT_DATA_ORIGIN);
            pinpadLogger("P19_REQ_ACCOUNT_DATA_ORIGIN: " + tempStatus);
            pinpadLogger("P19_REQ_TRACK1_DATA_STATUS: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P19_REQ_TRACK1_DATA_STATUS));
            pinpadLogger("P19_REQ_TRACK2_DATA_STATUS: " + myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P19_REQ_TRACK2_DATA_STATUS));
            var accountDataOrigin = tempStatus;
            var isNfcMsd = false;
            // Lower-case h, d and b origins are contactless MSD reads, matching the NFC letters in
            // HandleNonEMVAuthRequest.
            if (accountDataOrigin == "h" || accountDataOrigin == "d" || accountDataOrigin == "b")
            {
                isNfcMsd = true;
            }
            
            var counter = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P19_REQ_COUNTER);
            pinpadLogger("P19_REQ_COUNTER: " + counter);
            var accountNumber = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P19_REQ_ACCOUNT_NBR);
            pinpadLogger("P19_REQ_ACCOUNT_NUMBER: " + MaskForLog(accountNumber));
            pinpadLogger("P19_REQ_TRACK1_DATA: " + MaskForLog(myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P19_REQ_TRACK1)));
            if (emvSupported)
            {
                //dont do EMV check on nfc unless EMV insertion is enforced for contactless entry.
                if (!isNfcMsd || enforceEmvInsertionFromNFCEntry)
                {
                    EmvDetectionState emvResult = GetEmvStatus(accountNumber, counter);
                    pinpadLogger("emv result " + emvResult.ToString());
                    // On EmvBlocked, CheckEmvSwipe has already replied to the terminal, so a
                    // second reply must not be sent. Fallback allowed, not EMV and unknown results
                    // all continue to the normal reply.
                    if (emvResult == EmvDetectionState.EmvBlocked)
                    {
                        return;
                    }
                }
            }           
            var tempMode = "B";
            
            SendStbResponse(tempMode, accountNumber, counter);
            
            if (lastAmountUsed == null || lastAmountUsed == "")
            {
                cardWaitingOnAmount();
            }

            pinpadLogger("P19_REQ_TRACK2_DATA: " + MaskForLog(track2Data));
        }

        /// <summary>
        /// Handles a device reset (message 10). An amount-validation flag of 1 means the customer
        /// rejected the amount. Otherwise the reset is either absorbed because this class started
        /// it, or reported as a cancel before a full reset.
        /// </summary>
        private void HandleDeviceReset()
        {
            //something went wrong with the device. reinitialize everything.
            if (myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P10_RES_AMOUNT_VALIDATION) == "1")
            {
                amountRejected();
            }
            else
            {
                // An outside reset while a transaction is in flight raises transactionCancelled
                // and resets. That reset sets resetInitiated again, so a message 10 it produces
                // here only clears the flag.
                if (!resetInitiated)
                {
                    //do not send the cancel message if we had a timeout
                    if ((curTransProgress != TransProgress.Complete) && (curTransProgress != TransProgress.NotStarted) && (curTransProgress != TransProgress.WaitingForGatewayResult))
                    {
                        transactionCancelled();
                    }
                    ResetTransaction();
                }
                else
                {
                    resetInitiated = false;
                }
            }
        }

        /// <summary>
        /// Handles card insertion or removal (message 9). Insertion needs activation 02 and state
        /// I. Removal (R) cancels the EMV flow on the device and raises emvCardRemoved.
        /// </summary>
        private void HandleCardInsertionChange()
        {
            pinpadLogger("EMV card inserted or removed");
            string activationStatusON = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P9_RES_ACTIVATION_STATUS);
            string cardState = myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P9_RES_CARD_READER_STATUS);
            if ((activationStatusON == "02") && (cardState == "I"))
            {
                entryMode = TransEntryMode.EmvContact;
                emvCardHasBeenInserted = true;
                emvCardInserted();

            }
            if (cardState == "R")
            {
                emvCardHasBeenInserted = false;
                CancelEmvTransaction();
                emvCardRemoved();
                // After chip errors the amount and the error count are kept and the amount is
                // posted again, so the customer can retry or swipe without entering the amount
                // again.
                if (emvFallBackCount > 0)
                {
                    //no need to force user to repost transaction amount. Card in insert
                    ResetTransaction(false, false);
                    if (lastAmountUsed != null && lastAmountUsed != "")
                    {
                        SetAmount(lastAmountUsed);
                    }
                }
                else if (!isWaitingForSignature)
                {
                    ResetTransaction();
                }
            }

        }

        private void CancelEmvTransaction()
        {
            // Sends message 109 with operation mode C to stop the chip flow on the device after
            // the card has been removed.
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P109_REQ_OPERATION_MODE, "C");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P109_REQ_DPL_IDLE, "00");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P109_REQ_DPL_ERROR, "0");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P109_REQ_DPL_BACK, "0");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_109, 0, true);

        }
        
        private void GetCardInsertionStatus()
        {
            if (myIngenicoRBAWrapper.GetParam(PARAMETER_ID.P100_RES_SELECTION_GIVEN) == "I")
            {
                currentpreInsertedCardCheckStatus = preInsertedCardCheckStatus.CardInserted;
            }
            else
            {
                currentpreInsertedCardCheckStatus = preInsertedCardCheckStatus.CardNotInserted;
            }
            
        }

        /// <summary>
        /// Sends message 100 to start the chip flow for a card that was already in the reader when
        /// the terminal went online. SetTerminalOnline sends it before switching the terminal
        /// online.
        /// </summary>
        private void StartEMVTransactionFromPreinsertedCard() {
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P100_REQ_CONTROL, "00");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P100_REQ_DPL_IDLE, "0");
            myIngenicoRBAWrapper.SetParam(PARAMETER_ID.P100_REQ_DPL_INSERT, "0");
            myIngenicoRBAWrapper.ProcessMessage(MESSAGE_ID.MESSAGE_100, 0);
        }

    }
}

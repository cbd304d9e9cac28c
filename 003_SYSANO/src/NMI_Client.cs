/*
 * Turns parsed requests (inJson) into terminal operations and sends the results back as coded
 * replies through ServiceResponse.SendResult. NMI_AdminMapping handles terminal setup commands and
 * NMI_TransMapping handles transaction commands. Both dispatch on the Command string to small
 * wrappers around the base controller's calls, and the wrappers log exceptions and turn them into
 * false. Each mapping call stores its request in the static inpara field. Every terminal event
 * override later reads that field to label the event it pushes through
 * ServiceResponse.SendCommonEventResult. Port discovery comes from doNMIScan in the partial class
 * and is used by PortScan and PutFile.
 */
using System;
using System.Linq;
using PaymentGateway.EmvSdk;
using Newtonsoft.Json.Linq;
using System.IO.Ports;

namespace SYSANO
{
    /// <summary>
    /// This class is main class for Ingenico Terminal
    /// </summary>
    public partial class NMI_Client : PgIngenicoController
    {
        /// <summary>
        /// Per-instance logger, used by the dispatchers, by the wrappers and by the scan code in
        /// the other partial file.
        /// </summary>
        private WindowsEventLog WinLog = new WindowsEventLog();
        /// <summary>
        /// Static, so it is shared by all NMI_Client instances and holds whichever request was most
        /// recently passed to either mapping method. The event overrides copy its Type, Command,
        /// POSModel and CustomParam into each event, and while it is still null they send nulls for
        /// those fields.
        /// </summary>
        private static inJson inpara;

        /// <summary>
        /// This function is be used for PutFile to the terimal
        /// </summary>
        /// <returns>True - success, False - failed</returns>
        public bool NMIPutFile()
        {
            // Uploads a fixed file: finds the terminal's port, opens the terminal there, then
            // hands the file to the base PutFile. It returns false at the first step that fails,
            // whether through a false result or an exception. It returns true only when both
            // OpenTerm and PutFile return true.
            WinLog.WriteInfo("Begin PutFile process...");

            // The file name is fixed and CTISFunctions.Path is prefixed by plain concatenation, so
            // that path must already end with a separator for the file to be found.
            string sFilename = CTISFunctions.Path + "PGCFG003.TGZ";

            WinLog.WriteInfo("ready for PutFile, file name is: " + sFilename);

            // This check runs before any scanning, so a missing file returns false without
            // touching a serial port.
            if (!System.IO.File.Exists(sFilename))
            {
                WinLog.WriteErrorLog( "Cannot find the file");
                return false;
            }

            bool boResult;
            // doNMIScan closes the port it matched before returning, which leaves that port free
            // for OpenTerm. When the scan finds nothing, COM1 is still tried instead of stopping
            // here.
            string ComPort = doNMIScan();
            if (ComPort.Equals("ERR")) ComPort = "COM1";

            WinLog.WriteInfo("port is "+ComPort);
            
            try
            {
                // true goes in the second argument, the position that NMIOpenTerm fills from the
                // ignoreConﬁgProblems flag.
                boResult = OpenTerm(ComPort, true);
                if( false == boResult)
                {
                    return false;
                }
            }
            catch(Exception m)
            {
                WinLog.WriteErrorLog("OpenTerm get excetpion: " + m.Message);
                return false;
            }

            try
            {
                boResult = PutFile(sFilename);
                if (false == boResult)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("PutFile get exception: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// This function is be used to execute AdminMapping operation
        /// </summary>
        /// <param name="inPar">class object of inJson</param>
        public void NMI_AdminMapping(inJson inPar)
        {
            // The request is stored in inpara before anything else, so terminal events raised from
            // now on carry this request's fields. Only OpenTerm, CloseTerm, PortScan and PutFile
            // are handled here. The switch has no default branch, so any other command sends no
            // reply at all.
            inpara = inPar;

            string command = inPar.Command;
            string type = inPar.Type;
            string posType = inPar.POSModel;
            string FileName = inPar.FileName;

            WinLog.WriteInfo("Enter NMI Transaction Mapping function, command: " + command  );

            switch (command)
            {
                case "OpenTerm":
                    string sPort;
                    bool IgnoreFlag;

                    // comPort falls back to COM1 when the key is absent. A value that is present
                    // is cast to string and used as the port name without further checks.
                    if (inPar.JSONparameter["comPort"] != null)
                    {
                        sPort = (string)inPar.JSONparameter["comPort"];
                    }
                    else
                    {
                        sPort = "COM1";
                    }

                    // The key is matched exactly as written, including its single ﬁ ligature
                    // character. Only the text "true", in any letter case, sets the flag; any
                    // other value, or a missing key, leaves it false.
                    if (inPar.JSONparameter["ignoreConﬁgProblems"] != null)
                    {
                        if (((string)inPar.JSONparameter["ignoreConﬁgProblems"]).ToLower().Equals("true"))
                        {
                            IgnoreFlag = true;
                        }
                        else
                        {
                            IgnoreFlag = false;
                        }
                    }
                    else
                    {
                        IgnoreFlag = false;
                    }

                    // Replies 1000 on success and -0001 on failure. Both messages name the port
                    // that was tried, which may be the COM1 fallback.
                    if ( NMIOpenTerm(sPort, IgnoreFlag) )
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "Open Term in "+sPort +" success!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "Open Term in " + sPort + " failed!");
                    }

                    break;
                case "CloseTerm":
                    // NMICloseTerm turns an exception into false, so -0001 here means the base
                    // CloseTerm threw.
                    if (NMICloseTerm())
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "Close Term executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "Close Term failed!");
                    }
                    break;

                case "PortScan":
                    // PortScan is refused with 3001 unless CheckPOSModel maps the request's
                    // POSModel to exactly "NMI". In that case no port is touched.
                    if (!CTISFunctions.CheckPOSModel(posType).Equals("NMI"))
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "3001", "Current POSModel is not supported!");
                        break;
                    }

                    // On success the reply code is 3000 and the message is the bare port name, for
                    // example "COM3", which a caller can send back as comPort in an OpenTerm
                    // request.
                    string comPort = doNMIScan();

                    if (!comPort.Equals("ERR"))
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "3000", comPort);
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "3001", "Scanning port failed");
                    }

                    break;

                case "PutFile":

                    // Replies 1000 or 3001. The reply does not say which step failed (missing
                    // file, open or upload); only the event log records that.
                    if (NMIPutFile())
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "PutFile success");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "3001", "PutFile failed");
                    }

                    break;
            }//switch (command)


        }

        /// <summary>
        /// This function is be used to execute Trans-Mapping operation
        /// </summary>
        /// <param name="inPar">Class object of inJson</param>
        public void NMI_TransMapping(inJson inPar)
        {
            // Prepares the request in the same way as NMI_AdminMapping and handles OpenTerm and
            // CloseTerm identically. It adds the transaction commands and a default branch, so
            // PortScan and PutFile, which are not listed here, get the unsupported-command reply
            // when sent through this method.
            inpara = inPar;

            string command = inPar.Command;
            string type = inPar.Type;
            string posType = inPar.POSModel;
            string FileName = inPar.FileName;

            WinLog.WriteInfo("Enter NMI Transaction Mapping function, command: " + command);

            switch (command)
            {
                case "OpenTerm":
                    string sPort;
                    bool IgnoreFlag;

                    // Same comPort rule as in NMI_AdminMapping: COM1 when the key is absent.
                    if (inPar.JSONparameter["comPort"] != null)
                    {
                        sPort = (string)inPar.JSONparameter["comPort"];
                    }
                    else
                    {
                        sPort = "COM1";
                    }

                    // Same ligature-spelled key and same case-insensitive "true" test as in
                    // NMI_AdminMapping.
                    if (inPar.JSONparameter["ignoreConﬁgProblems"] != null)
                    {
                        if (((string)inPar.JSONparameter["ignoreConﬁgProblems"]).ToLower().Equals("true"))
                        {
                            IgnoreFlag = true;
                        }
                        else
                        {
                            IgnoreFlag = false;
                        }
                    }
                    else
                    {
                        IgnoreFlag = false;
                    }

                    if (NMIOpenTerm(sPort, IgnoreFlag))
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "Open Term in " + sPort + " success!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "Open Term in " + sPort + " failed!");
                    }

                    break;
                case "CloseTerm":
                    if (NMICloseTerm())
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "Close Term executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "Close Term failed!");
                    }
                    break;

                // From here on, each command replies 1000 when the SDK took it, and -0001 when the
                // SDK threw (the NMI wrappers log the exception and return false).
                case "StartNewTrans":
                    if (NMIStartNewTrans())
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "StartNewTrans executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "StartNewTrans failed!");
                    }
                    break;

                case "SetAmount":

                    // "0000" is sent when amount is absent. A supplied amount is forwarded as
                    // text, with no format or range check here.
                    string sAmount = "0000";

                    if (inPar.JSONparameter["amount"] != null)
                    {
                        sAmount = (string)inPar.JSONparameter["amount"];
                    }

                    // NMISetAmount returns false only when SetAmount throws, so 1000 means the
                    // call completed, not that the terminal accepted the amount.
                    if (NMISetAmount(sAmount))
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "SetAmount executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "SetAmount failed!");
                    }
                    break;

                case "SendAuthApproved":
                    // Any of the three keys may be missing. The value then stays null and is
                    // passed on to the SDK as null.
                    string transactionId = null;
                    string authCode = null;
                    string emvTagsFromGateway = null;

                    if (inPar.JSONparameter["transactionId"] != null)
                    {
                        transactionId = (string)inPar.JSONparameter["transactionId"];
                    }

                    if (inPar.JSONparameter["authCode"] != null)
                    {
                        authCode = (string)inPar.JSONparameter["authCode"];
                    }

                    if (inPar.JSONparameter["emvTagsFromGateway"] != null)
                    {
                        // This comparison is case-sensitive. NMISendAuthApproved repeats the check
                        // ignoring case, so "NULL" or "Null" is also turned into a real null
                        // before the SDK call.
                        if( ((string)inPar.JSONparameter["emvTagsFromGateway"]) == "null")
                        {
                            emvTagsFromGateway = null;
                        }
                        else
                        {
                            emvTagsFromGateway = (string)inPar.JSONparameter["emvTagsFromGateway"];
                        }
                    }

                    if (NMISendAuthApproved(transactionId, authCode, emvTagsFromGateway))
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "SendAuthApproved executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "SendAuthApproved failed!");
                    }
                    break;

                case "SendAuthDeclined":

                    // When transactionId is absent this stays null, not the "" default declared on
                    // NMISendAuthDeclined, because the argument is always passed explicitly.
                    string transactionId2 = null;
                    string emvTagsFromGateway2 = null;

                    if (inPar.JSONparameter["transactionId"] != null)
                    {
                        transactionId2 = (string)inPar.JSONparameter["transactionId"];
                    }

                    // Unlike SendAuthApproved, the text "null" is not converted here and reaches
                    // the SDK as a four-letter string.
                    if (inPar.JSONparameter["emvTagsFromGateway"] != null)
                    {
                        emvTagsFromGateway2 = (string)inPar.JSONparameter["emvTagsFromGateway"];
                    }

                    if (NMISendAuthDeclined(transactionId2, emvTagsFromGateway2))
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "SendAuthDeclined executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "SendAuthDeclined failed!");
                    }
                    break;

                case "SendAuthErrored":
                    string transactionId3 = null;
                    string OnLine = null;
                    // Starts as true. The final value is true when the key is absent or its text
                    // is "true" in any case; any other text, for example "false" or "0", makes it
                    // false.
                    bool bnOnLine = true;

                    if (inPar.JSONparameter["transactionId"] != null)
                    {
                        transactionId3 = (string)inPar.JSONparameter["transactionId"];
                    }

                    if (inPar.JSONparameter["online"] != null)
                    {
                        OnLine = (string)inPar.JSONparameter["online"];
                    }

                    // The null test comes first, so ToLower is never called on a missing value.
                    if (OnLine == null || OnLine.ToLower().Equals("true"))
                    {
                        bnOnLine = true;
                    }
                    else
                    {
                        bnOnLine = false;
                    }

                    if (NMISendAuthErrored(transactionId3, bnOnLine))
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "SendAuthErrored executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "SendAuthErrored failed!");
                    }
                    break;

                // The entry-mode, PIN-bypass, cancel and signature commands take no parameters;
                // each maps straight to one wrapper.
                case "TurnEmvEntryModeOn":
                    if (NMITurnEmvEntryModeOn())
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "TurnEmvEntryModeOn executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "TurnEmvEntryModeOn failed!");
                    }
                    break;

                case "TurnEmvEntryModeOff":
                    if (NMITurnEmvEntryModeOff())
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "TurnEmvEntryModeOff executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "TurnEmvEntryModeOff failed!");
                    }
                    break;

                case "TurnNfcEntryModeOn":
                    if (NMITurnNfcEntryModeOn())
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "TurnNfcEntryModeOn executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "TurnNfcEntryModeOn failed!");
                    }
                    break;

                case "TurnNfcEntryModeOff":
                    if (NMITurnNfcEntryModeOff())
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "TurnNfcEntryModeOff executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "TurnNfcEntryModeOff failed!");
                    }
                    break;

                case "TurnKeyedEntryModeOn":
                    if (NMITurnKeyedEntryModeOn())
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "TurnKeyedEntryModeOn executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "TurnKeyedEntryModeOn failed!");
                    }
                    break;

                case "TurnKeyedEntryModeOff":
                    if (NMITurnKeyedEntryModeOff())
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "TurnKeyedEntryModeOff executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "TurnKeyedEntryModeOff failed!");
                    }
                    break;

                case "TurnPinByPassOn":
                    if (NMITurnPinBypassOn())
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "TurnPinByPassOn executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "TurnPinByPassOn failed!");
                    }
                    break;

                case "TurnPinByPassOff":
                    if (NMITurnPinBypassOff())
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "TurnPinByPassOff executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "TurnPinByPassOff failed!");
                    }
                    break;

                case "CancelTransactionBeforeAuth":
                    if (NMICancelTransactionBeforeAuth())
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "CancelTransactionBeforeAuth executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "CancelTransactionBeforeAuth failed!");
                    }
                    break;

                case "RequestSignature":
                    if (NMIRequestSignature())
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "RequestSignature executed!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "RequestSignature failed!");
                    }
                    break;

                case "DeviceConfiguredToCaptureElectronicSignature":
                    // The reply code carries the device's answer: 1000 for yes and -0001 for no.
                    // An exception inside the SDK also produces -0001, so without the log it
                    // cannot be told apart from a plain no.
                    if ( NMIIsDeviceConﬁguredToCaptureElectronicSignature() )
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "Device is Configured To Capture Electronic Signature!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "Device is not Configured To Capture Electronic Signature!");
                    }
                    break;

                case "DeviceCapableOfElectronicSignature":
                    // Same reading as the previous case: -0001 means either "not capable" or an
                    // SDK exception.
                    if (NMIIsDeviceCapableOfElectronicSignature())
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "1000", "Device is Capable of Electronic Signature!");
                    }
                    else
                    {
                        ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "Device is not Capable of Electronic Signature!");
                    }
                    break;

                default:
                    // The unknown command text is written to the log as a warning before the -0001
                    // reply is sent.
                    WinLog.WriteWarning("Unsupported Command: " + command);
                    ServiceResponse.SendResult(type, command, posType, inPar.CustomParam, "-0001", "Unsupported Command!");
                    break;
            }//switch (command)


        }//public void NMI_TransMapping(inJson inPar)


        /// <summary>
        /// Open the EMV terminal in the SysaNo solution
        /// </summary>
        public bool NMIOpenTerm(string COMport, bool ignoreflag)
        {
            // Unlike the void wrappers, this returns the base result, so false can come from the
            // SDK itself as well as from a caught exception.
            try
            {
                return base.OpenTerm( COMport, ignoreflag);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("OpenTerm get exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Close the EMV terminal in the SysaNo solution
        /// </summary>
        public bool NMICloseTerm()
        {
            // Exceptions are logged and not rethrown; false tells the caller the close failed.
            try
            {
                 // A successful return is reported as true with nothing checked; only an exception
                 // gives false.
                 base.CloseTerm();
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("CloseTerm get exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// This and the wrappers below log SDK exceptions and return false for them, true when the
        /// SDK took the command.
        /// </summary>
        public bool NMIStartNewTrans()
        {
            try
            {
                base.StartNewTrans();
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("StartNewTrans get exception: " + e.Message);
                return false;
            }
        }

        public bool NMISetAmount(string amount)
        {
            try
            {
                // The amount text is passed through exactly as received from the dispatcher.
                SetAmount(amount);
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("SetAmount get exception: " + e.Message);
                return false;
            }
        }

        public bool NMISendAuthApproved(string transactionId, string authCode, string emvTagsFromGateway)
        {
            // A null argument skips the check. The text "null" in any letter case becomes a real
            // null before the SDK call.
            if (emvTagsFromGateway != null && emvTagsFromGateway.ToLower().Equals("null"))
            {
                emvTagsFromGateway = null;
            }

            try
            {
                base.SendAuthApproved(transactionId, authCode, emvTagsFromGateway);
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("SendAuthApproved get exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The defaults apply only when an argument is left out. NMI_TransMapping always passes
        /// both, so a missing transactionId arrives here as null, not as "".
        /// </summary>
        public bool NMISendAuthDeclined( string transactionId = "", string emvTagsFromGateway = null)
        {
            try
            {
                base.SendAuthDeclined(transactionId, emvTagsFromGateway);
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("SendAuthDeclined get exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Same default rule as NMISendAuthDeclined: online is true only when the caller leaves it
        /// out, and the dispatcher always supplies it.
        /// </summary>
        public bool NMISendAuthErrored( string transactionId = "", bool online = true)
        {
            try
            {
                base.SendAuthErrored(transactionId,online);
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("SendAuthErrored get exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Each entry-mode and PIN-bypass wrapper from here to NMITurnPinBypassOff makes a single
        /// base call. Because these calls return nothing, true only means no exception occurred.
        /// </summary>
        public bool NMITurnEmvEntryModeOn()
        {
            try
            {
                base.TurnEmvEntryModeOn();
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("TurnEmvEntryModeOn get exception: " + e.Message);
                return false;
            }
        }

        public bool NMITurnEmvEntryModeOff()
        {
            try
            {
                base.TurnEmvEntryModeOff();
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("TurnEmvEntryModeOff get exception: " + e.Message);
                return false;
            }
        }

        public bool NMITurnNfcEntryModeOn()
        {
            try
            {
                base.TurnNfcEntryModeOn();
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("TurnNfcEntryModeOn get exception: " + e.Message);
                return false;
            }
        }

        public bool NMITurnNfcEntryModeOff()
        {
            try
            {
                base.TurnNfcEntryModeOff();
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("TurnNfcEntryModeOn get exception: " + e.Message);
                return false;
            }
        }

        public bool NMITurnKeyedEntryModeOn()
        {
            try
            {
                base.TurnKeyedEntryModeOn();
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("TurnKeyedEntryModeOn get exception: " + e.Message);
                return false;
            }
        }

        public bool NMITurnKeyedEntryModeOff()
        {
            try
            {
                base.TurnKeyedEntryModeOff();
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("TurnKeyedEntryModeOff get exception: " + e.Message);
                return false;
            }
        }

        public bool NMITurnPinBypassOn()
        {
            try
            {
                base.TurnPinBypassOn();
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("TurnPinBypassOn get exception: " + e.Message);
                return false;
            }
        }

        public bool NMITurnPinBypassOff()
        {
            try
            {
                base.TurnPinBypassOff();
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("TurnPinBypassOff get exception: " + e.Message);
                return false;
            }
        }

        public bool NMICancelTransactionBeforeAuth()
        {
            try
            {
                // Like the entry-mode wrappers, true means only that the base call did not throw.
                base.CancelTransactionBeforeAuth();
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("CancelTransactionBeforeAuth get exception: " + e.Message);
                return false;
            }
        }

        public bool NMIRequestSignature()
        {
            try
            {
                // true reports that the request was issued. The captured signature, if any,
                // arrives later through the SignatureCaptured event, not through this return
                // value.
                base.RequestSignature();
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("RequestSignature get exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// This wrapper's name contains the ﬁ ligature character, while the base method it calls is
        /// spelled with plain letters. Callers must use the ligature form to reach it.
        /// </summary>
        public bool NMIIsDeviceConﬁguredToCaptureElectronicSignature( )
        {
            try
            {
                // The SDK's answer is returned unchanged; an exception reads as false, the same as
                // a no.
                return base.IsDeviceConfiguredToCaptureElectronicSignature();
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("IsDeviceConﬁguredToCaptureElectronicSignature get exception: " + e.Message);
                return false;
            }
        }

        public bool NMIIsDeviceCapableOfElectronicSignature()
        {
            try
            {
                // Same mapping as the configuration query: an SDK answer passes through, and an
                // exception becomes false.
                return base.IsDeviceCapableOfElectronicSignature();
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("IsDeviceCapableOfElectronicSignature get exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Every event override from here to the end follows one pattern. It sends code 1000 and
        /// the message "Get event from teriminal" through SendCommonEventResult, with an optional
        /// JSON payload and the event name as the last argument. It labels the event with the
        /// fields of the request held in inpara, or with nulls if no request has been mapped yet.
        /// This handler sends no payload.
        /// </summary>
        protected override void EmvCardInserted()
        {
            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", null, "EmvCardInserted");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", null, "EmvCardInserted");
            }
        }

        protected override void EmvCardRemoved()
        {
            // No payload; only the event name tells the receiver that the card was removed.
            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", null, "EmvCardRemoved");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", null, "EmvCardRemoved");
            }
        }

        protected override void EmvCardRead(string maskedCCNumber, string ccExp, string firstName, string lastName)
        {
            // The four values are stored under keys that match the parameter names, exactly as
            // received.
            JObject Result = new JObject();
            Result["maskedCCNumber"] = maskedCCNumber;
            Result["ccExp"] = ccExp;
            Result["firstName"] = firstName;
            Result["lastName"] = lastName;

            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", Result, "EmvCardRead");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", Result, "EmvCardRead");
            }
        }

        protected override void EmvCardSwipeBlocked()
        {
            // No payload; the event name alone reports the blocked swipe.
            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", null, "EmvCardSwipeBlocked");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", null, "EmvCardSwipeBlocked");
            }
        }

        protected override void EmvCardReadError(int numberRetriesLeft)
        {
            JObject Result = new JObject();
            // The retry count is stored as a JSON number rather than text, so a receiver reads it
            // as an integer.
            Result["numberRetriesLeft"] = numberRetriesLeft;

            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", Result, "EmvCardReadError");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", Result, "EmvCardReadError");
            }
        }

        protected override void EmvFallBackToMsr()
        {
            // No payload; only the event name is sent.
            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", null, "EmvFallBackToMsr");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", null, "EmvFallBackToMsr");
            }
        }

        protected override void AmountRejected()
        {
            // No payload. The receiver learns only that the amount was rejected, not which amount.
            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", null, "AmountRejected");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", null, "AmountRejected");
            }
        }

        protected override void CardWaitingOnAmount()
        {
            // No payload; the event name reports that a card is present and no amount has been set
            // yet.
            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", null, "CardWaitingOnAmount");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", null, "CardWaitingOnAmount");
            }
        }

        protected override void EmvAuthRequested(string encryptedTrack2, string encryptedKsn, string verificationMethod, string entryMode, string emvTags, string pinBlockWKsn)
        {
            // Six fields are copied into the payload verbatim, key for key. The auth data itself
            // goes back to the caller, who is expected to answer later with SendAuthApproved,
            // SendAuthDeclined or SendAuthErrored.
            JObject Result = new JObject();
            Result["encryptedTrack2"] = encryptedTrack2;
            Result["encryptedKsn"] = encryptedKsn;
            Result["verificationMethod"] = verificationMethod;
            Result["entryMode"] = entryMode;
            Result["emvTags"] = emvTags;
            Result["pinBlockWKsn"] = pinBlockWKsn;

            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", Result, "EmvAuthRequested");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", Result, "EmvAuthRequested");
            }
        }

        protected override void EmvUnencryptedAuthRequested(string track1, string track2, string verificationMethod, string entryMode, string emvTags, string pinBlockWKsn)
        {
            // The shared fields (verificationMethod, entryMode, emvTags, pinBlockWKsn) use the
            // same key names as EmvAuthRequested, with track1 and track2 in place of
            // encryptedTrack2 and encryptedKsn, so one receiver parser can handle both.
            JObject Result = new JObject();
            Result["track1"] = track1;
            Result["track2"] = track2;
            Result["verificationMethod"] = verificationMethod;
            Result["entryMode"] = entryMode;
            Result["emvTags"] = emvTags;
            Result["pinBlockWKsn"] = pinBlockWKsn;

            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", Result, "EmvUnencryptedAuthRequested");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", Result, "EmvUnencryptedAuthRequested");
            }
        }

        protected override void KeyedAuthRequested(string encryptedTrack1, string encryptedTrack2, string encryptedKsn, string maskedTrack1, string maskedTrack2)
        {
            // The payload is built the same way as in NfcMsdAuthRequested; only the event name in
            // the last argument differs.
            JObject Result = new JObject();
            Result["encryptedTrack1"] = encryptedTrack1;
            Result["encryptedTrack2"] = encryptedTrack2;
            Result["encryptedKsn"] = encryptedKsn;
            Result["maskedTrack1"] = maskedTrack1;
            Result["maskedTrack2"] = maskedTrack2;

            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", Result, "KeyedAuthRequested");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", Result, "KeyedAuthRequested");
            }
        }

        protected override void NfcMsdAuthRequested(string encryptedTrack1, string encryptedTrack2, string encryptedKsn, string maskedTrack1, string maskedTrack2)
        {
            // Same five keys as KeyedAuthRequested; the receiver must use the event name to tell
            // the two apart.
            JObject Result = new JObject();
            Result["encryptedTrack1"] = encryptedTrack1;
            Result["encryptedTrack2"] = encryptedTrack2;
            Result["encryptedKsn"] = encryptedKsn;
            Result["maskedTrack1"] = maskedTrack1;
            Result["maskedTrack2"] = maskedTrack2;

            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", Result, "NfcMsdAuthRequested");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", Result, "NfcMsdAuthRequested");
            }
        }

        protected override void SignatureCaptured(string Signature)
        {
            JObject Result = new JObject();
            // The key "Signature" starts with a capital letter, unlike every other payload key in
            // this class.
            Result["Signature"] = Signature;

            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", Result, "SignatureCaptured");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", Result, "SignatureCaptured");
            }
        }

        protected override void SwipedAuthRequested(string encryptedTrack1, string encryptedTrack2, string encryptedKsn, string maskedTrack1, string maskedTrack2, string entryMode)
        {
            // The same five keys as KeyedAuthRequested, plus entryMode.
            JObject Result = new JObject();
            Result["encryptedTrack1"] = encryptedTrack1;
            Result["encryptedTrack2"] = encryptedTrack2;
            Result["encryptedKsn"] = encryptedKsn;
            Result["maskedTrack1"] = maskedTrack1;
            Result["maskedTrack2"] = maskedTrack2;
            Result["entryMode"] = entryMode;

            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", Result, "SwipedAuthRequested");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", Result, "SwipedAuthRequested");
            }
        }

        protected override void TransactionApprovedByChipPostAuthRequest()
        {
            // Sent with a null payload; the event name alone carries the outcome.
            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", null, "TransactionApprovedByChipPostAuthRequest");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", null, "TransactionApprovedByChipPostAuthRequest");
            }
        }

        protected override void TransactionCancelled()
        {
            // No payload; the event name alone reports the cancellation.
            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", null, "TransactionCancelled");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", null, "TransactionCancelled");
            }
        }

        protected override void TransactionDeclinedByChipPriorToAuthRequest()
        {
            // No payload; the event name alone reports the decline.
            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", null, "TransactionDeclinedByChipPriorToAuthRequest");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", null, "TransactionDeclinedByChipPriorToAuthRequest");
            }
        }

        protected override void UnencryptedKeyedAuthRequested(string ccNumber, string ccExp, string cvv)
        {
            // The three keys ccNumber, ccExp and cvv carry the values exactly as given.
            JObject Result = new JObject();
            Result["ccNumber"] = ccNumber;
            Result["ccExp"] = ccExp;
            Result["cvv"] = cvv;

            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", Result, "UnencryptedKeyedAuthRequested");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", Result, "UnencryptedKeyedAuthRequested");
            }
        }

        protected override void UnencryptedNfcMsdAuthRequested(string track1, string track2)
        {
            // Only track1 and track2 are sent. Unlike the swiped variant, this payload has no
            // entryMode key.
            JObject Result = new JObject();
            Result["track1"] = track1;
            Result["track2"] = track2;

            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", Result, "UnencryptedNfcMsdAuthRequested");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", Result, "UnencryptedNfcMsdAuthRequested");
            }
        }

        protected override void UnencryptedSwipedAuthRequested(string track1, string track2, string entryMode)
        {
            // The same track keys as UnencryptedNfcMsdAuthRequested, plus entryMode.
            JObject Result = new JObject();
            Result["track1"] = track1;
            Result["track2"] = track2;
            Result["entryMode"] = entryMode;

            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", Result, "UnencryptedSwipedAuthRequested");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", Result, "UnencryptedSwipedAuthRequested");
            }
        }

        protected override void UpdateTransactionRequested(string emvConrfirmTags = "", string signature = "")
        {
            JObject Result = new JObject();
            // The key is spelled "emvConrfirmTags", matching the parameter name, and receivers
            // must use that exact spelling. Both values default to "" when the base class calls
            // without arguments.
            Result["emvConrfirmTags"] = emvConrfirmTags;
            Result["signature"] = signature;

            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", Result, "UpdateTransactionRequested");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", Result, "UpdateTransactionRequested");
            }
        }

        protected override void VoidTransactionRequested(string voidReason)
        {
            JObject Result = new JObject();
            // The single key voidReason carries the reason text as received.
            Result["voidReason"] = voidReason;

            if (inpara == null)
            {
                ServiceResponse.SendCommonEventResult(null, null, null, null, "1000", "Get event from teriminal", Result, "VoidTransactionRequested");
            }
            else
            {
                ServiceResponse.SendCommonEventResult(inpara.Type, inpara.Command, inpara.POSModel, inpara.CustomParam, "1000", "Get event from teriminal", Result, "VoidTransactionRequested");
            }
        }
    }
}

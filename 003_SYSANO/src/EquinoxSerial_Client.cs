/*
 * Routes admin and transaction commands from parsed JSON requests to an Equinox terminal over a
 * serial link, and reports each outcome through ServiceResponse.SendResult. Admin commands open,
 * close, scan or query the COM port through EquinoxSerial_Serial, or hand config.xml reads and
 * writes to Moneris_Client. Transaction commands fill the shared static
 * EquinoxSerial_TLVStructure.TLVOutStructure from the request, then BuildTLVMsg frames that
 * structure into bytes for EquinoxSerial_Serial.SendData. ConvertJSON2TLVOutStructure must
 * therefore run before BuildTLVMsg for each message. EquinoxSerial_updateServiceConfig writes one
 * setting into the EquinoxSerial section of the service configuration file.
 */
using System;

namespace SYSANO
{
    public class EquinoxSerial_Client
    {
        /// <summary>
        /// Serial control bytes; BuildTLVMsg places STX at offset 0 and ETX just before the
        /// trailing LRC byte.
        /// </summary>
        public static byte Serial_STX = (byte)0x02;
        public static byte Serial_ETX = (byte)0x03;
        public static byte Serial_ACK = (byte)0x06;
        public static byte Serial_NACK = (byte)0x15;
        private static WindowsEventLog WinLog = new WindowsEventLog();

        /// <summary>
        /// Dispatches one admin request by its Command string. Every branch, unknown commands
        /// included, answers through SendResult, except config.xml reads and writes, whose reply is
        /// left to the Moneris_Client method.
        /// </summary>
        public static void EquinoxSerial_AdminMapping(inJson inPar)
        {
            string _Command = inPar.Command;
            string _Type = inPar.Type;
            string _POSModel = inPar.POSModel;
            string _filename = inPar.FileName;

	    string _IPAddress = inPar.IPAddress;
            string _Port = inPar.Port;

            WinLog.WriteInfo("Enter Equinox Serial Admin Mapping, command: " + _Command);

            switch (_Command)
            {
                #region PortScan
                case "PortScan":
                    // Only PortScan checks the POS model; the other admin commands run for
                    // whatever model the request names.
                    if (!CTISFunctions.CheckPOSModel(_POSModel).Equals("EquinoxSerial"))
                    {
                        ServiceResponse.SendResult(_Type, _Command, _POSModel, inPar.CustomParam, "3001", "Current POSModel is not supported!");
                        break;
                    }
                    if (EquinoxSerial_Serial.doEquinoxScan())
                    {
                        ServiceResponse.SendResult(_Type, _Command, _POSModel, inPar.CustomParam, "3000", "Scan port succeed");
                    }
                    else
                    {
                        ServiceResponse.SendResult(_Type, _Command, _POSModel, inPar.CustomParam, "3001", "Scanning port failed");
                    }
                    break;
                #endregion
                #region CloseCOM
                case "CloseCOM":
                    // 4000 and 4001 are shared by OpenCOM and CloseCOM, so a client tells them
                    // apart by the echoed Command.
                    if (EquinoxSerial_Serial.disconnect())
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "4000", "close COM port success");
                    }
                    else
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "4001", "close COM port failed");
                    }

                    break;
                #endregion
                #region OpenCOM
                case "OpenCOM":
                    // There are three outcomes. If the port is open and the reader is running,
                    // 4000 is returned with no action. If the port is open with no reader, only
                    // the reading thread is started. If the port is closed, connect is called, and
                    // whether that also starts the reader is up to EquinoxSerial_Serial.
                    if (EquinoxSerial_Serial.IsCOMOpened())
                    {
                        if(EquinoxSerial_Serial.IsCOMReading())
                        {
                            ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "4000", "COM port is opened already, reading thread is working, no need to connect again");
                        }
                        else
                        {
                            if (EquinoxSerial_Serial.StartReceive())
                            {
                                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "4000", "COM port is opened already, reading thread start successful");
                            }
                            else
                            {
                                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "4001", "COM port is opened already, reading thread start failed");
                            }
                        }
                    }
                    else
                    {
                        if (EquinoxSerial_Serial.connect())
                        {
                            ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "4000", "Open COM port success");
                        }
                        else
                        {
                            ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "4001", "Open COM port failed");
                        }
                    }
                    break;
                #endregion
                #region IsCOMReading
                case "IsCOMReading":
                    if (EquinoxSerial_Serial.IsCOMReading())
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "4006", "COM port reading thead is running");
                    }
                    else
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "4007", "COM port reading thread is not running");
                    }
                    break;
                #endregion
                #region IsCOMOpened
                case "IsCOMOpened":
                    if (EquinoxSerial_Serial.IsCOMOpened())
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "4002", "COM port has already be opened");
                    }
                    else
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "4003", "COM port is not opened");
                    }
                    break;
                #endregion
                #region StopCOMPortListen
                case "StopCOMPortListen":
                    // StopCOMPortListen and COMPortListen both reply 4004 on success and 4005 on
                    // failure; only the echoed Command shows which one ran.
                    if (EquinoxSerial_Serial.StopReceive())
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "4004", "COM port reading thread stopped");
                    }
                    else
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "4005", "COM port reading thread stopping failed");
                    }
                    break;
                #endregion
                #region COMPortListen
                case "COMPortListen":
                    if (EquinoxSerial_Serial.StartReceive())
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "4004", "COM port reading thread started");
                    }
                    else
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "4005", "COM port reading thread starting failed");
                    }
                    break;
                #endregion
                #region GetConfig
                case "GetConfig":
                    // Only the exact, case-sensitive name config.xml is handled, and the whole
                    // request is passed to Moneris_Client. Any other name, null included, falls to
                    // default and gets 5001.
                    switch(_filename)
                    {
                        case "config.xml":
			    Moneris_Client.Moneris_GetServiceConfig(inPar);
                            break;
                        default:
                            WinLog.WriteWarning("File " + inPar.FileName + " is not supported now");
                            ServiceResponse.SendResult(_Type, _Command, _POSModel, inPar.CustomParam, "5001", "File " + inPar.FileName + " is not supported now");
                            break;
                    }
                    break;
                #endregion
                #region SetConfig
                case "SetConfig":
                    switch (_filename)
                    {
                        case "config.xml":
                            Moneris_Client.Moneris_SetServiceConfig(inPar);
                            break;
                        default:
                            WinLog.WriteWarning("File " + inPar.FileName + " is not supported now");
                            ServiceResponse.SendResult(_Type, _Command, _POSModel, inPar.CustomParam, "5001", "File " + inPar.FileName + " is not supported now");
                            break;
                    }
                    break;
            #endregion
            // -0001 answers any Command not matched above, including a null one.
            default:
                    ServiceResponse.SendResult(_Type, _Command, _POSModel, inPar.CustomParam, "-0001", "Unrecognized Admin Command!");
                    break;
            }
        }

        /// <summary>
        /// Handles every listed transaction command the same way: the request is converted into the
        /// outgoing TLV structure, framed and sent. The command name only selects the two-byte
        /// transaction code looked up in EquinoxSerial_TranCode.
        /// </summary>
        public static void EquinoxSerial_TransMapping(inJson inPar)
        {
            string _Command = inPar.Command;
            string _Type = inPar.Type;
            string _POSModel = inPar.POSModel;
            string _filename = inPar.FileName;

            WinLog.WriteInfo("Enter Equinox Serial Transaction Mapping function, command: " + _Command);

            // The request is stored in a static field before the switch, so it is set even for
            // unrecognized commands. Concurrent requests share this field, just as they share
            // TLVOutStructure.
            EquinoxSerial_TLVStructure.inPar = inPar;

            switch (_Command)
            {
                case "authOnly":
                case "checkVerify":
                case "checkEca":
                case "reversal":
                case "partialReversal":
                case "preauth":
                case "preauthComplete":
                case "openTab":
                case "closeTab":
                case "sale":
                case "offlinesale":
                case "void":
                case "refund":
                case "adjust":
                case "balanceInquiry":
                case "saleCash":
                case "force":
                case "giftActivate":
                case "giftReload":
                case "giftTransfer":
                case "giftCloseCard":
                case "giftDeactivate":
                case "giftTip":
                case "giftHostTotals":
                case "loyaltyRedeem":
                case "loyaltyActivate":
                case "loyaltyReload":
                case "loyaltyTransfer":
                case "loyaltyCloseCard":
                case "loyaltyHostTotals":
                case "loyaltyColseBatch":
                case "checkIn":
                case "checkOut":
                case "checkInOffline":
                case "checkOutOffline":
                case "reauth":
                case "updateCheckIn":
                case "debit":
                case "tokenSale":
                case "tokenRefund":
                case "tokenSaleOffline":
                case "tokenDebit":
                case "batchReview":
                case "reprint":
                case "cashierSignOn":
                case "enableTrainingMode":
                case "disableTrainingMode":
                case "printIssuerTotals":
                case "printAudit":
                case "inquireData":
                case "commTest":
                case "ecrCommand":
                case "cancel":
                case "sendTransactionData":
                case "TerminalHeartbeat":
                 {
                        // Order matters here. BuildTLVMsg reads the static TLVOutStructure that
                        // this call fills, so building first would frame whatever an earlier
                        // request left there.
                        ConvertJSON2TLVOutStructure(inPar);
                        EquinoxSerial_Serial.SendData(BuildTLVMsg());
                        // The 2000 reply is sent once SendData returns and reflects no answer from
                        // the terminal.
                        ServiceResponse.SendResult(_Type, _Command, _POSModel, inPar.CustomParam, "2000", "TLV transaction message Sent!");
                        break;
                    }
                default:
                    ServiceResponse.SendResult(_Type, _Command, _POSModel, inPar.CustomParam, "-0001", "Unrecognized Transaction Command!");
                    break;
            }
        }
        /// <summary>
        /// Fills the shared TLVOutStructure header and appends one TLV field per JSONparameter
        /// entry, in that collection's enumeration order.
        /// </summary>
        private static void ConvertJSON2TLVOutStructure(inJson inPar)
        {
            // init() runs before any assignment; the header values and every field below are set
            // after it.
            EquinoxSerial_TLVStructure.TLVOutStructure.init();

        #region Get TLVOutStructure.version, TLVOutStructure.indictor, TLVOutStructure.TranCode, TLVOutStructure.RespCode, TLVOutStructure.MoreIndicator,

            // The version byte is always 50 for outgoing messages.
            EquinoxSerial_TLVStructure.TLVOutStructure.version = 50;

            try
            {
                WinLog.WriteWarning("indicator is: " + inPar.EquinoxSerial_indicator);

                // Only the first byte of the converted indicator string is used. A null or empty
                // indicator leaves the value as init() set it. A conversion exception is logged
                // and swallowed, so the message is still built.
                if (inPar.EquinoxSerial_indicator != null && inPar.EquinoxSerial_indicator != "")
                {
                    EquinoxSerial_TLVStructure.TLVOutStructure.indictor = Utility.stringtobytes(inPar.EquinoxSerial_indicator)[0];
                }
            }
            catch (Exception ex)
            {
                WinLog.WriteErrorLog("convert indicator to byte get exception: " + ex.Message);
            }

            // Exactly two bytes are copied, so the lookup for the command name must return at
            // least two bytes.
            Array.Copy(EquinoxSerial_TranCode.GetTLVValueFromName(inPar.Command), EquinoxSerial_TLVStructure.TLVOutStructure.TranCode, 2);
            // Outgoing requests always carry response code '0','0' and more-indicator '0'.
            var tempResp = new byte[] { (byte)'0', (byte)'0' };
            Array.Copy(tempResp, EquinoxSerial_TLVStructure.TLVOutStructure.RespCode, 2);
            EquinoxSerial_TLVStructure.TLVOutStructure.MoreIndicator = (byte)'0';
        #endregion

        #region Add ECR TLV as needed
            foreach (var obj in inPar.JSONparameter)
            {
                EquinoxSerial_TLVStructure.Fields fieldTmp = new EquinoxSerial_TLVStructure.Fields();
                fieldTmp.name = obj.Key;
                // The tag is the first two bytes of the lookup of the parameter key in
                // EquinoxSerial_TLVTags. The value is the parameter value cast to string and
                // converted with Utility.stringtobytes.
                Array.Copy(EquinoxSerial_TLVTags.GetTLVValueFromName(obj.Key), fieldTmp.tag, 2);
                fieldTmp.value = Utility.stringtobytes((string)obj.Value);
                EquinoxSerial_TLVStructure.TLVOutStructure.fields.Add(fieldTmp);
            }
        #endregion
        }

        /// <summary>
        /// Frames TLVOutStructure in this order: STX, two length bytes, a fixed ten-byte block,
        /// version, indicator, two-byte transaction code, two-byte response code, more-indicator
        /// and separator 0x1C. Then come tag/length/value fields separated by 0x1C, then ETX and an
        /// LRC byte. Example with one field whose value is 5 bytes: the header ends at offset 21
        /// and the field fills offsets 21 to 29. ETX sits at 30, the length written is 27, the LRC
        /// covers offsets 1 to 30, and the returned array is 32 bytes.
        /// </summary>
        public static byte[] BuildTLVMsg()
        {
            // Fixed 2048-byte working buffer; only the used prefix is copied out at the end.
            var TLVMsg = new byte[2048];
            int location = 0;

            TLVMsg[0] = Serial_STX;

            // Offsets 1 and 2 are skipped here and filled with the length once the position of ETX
            // is known.
            location += 3;

            byte[] tmp = { 0x36, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30 };
            // A fixed ten-byte block occupies offsets 3 to 12 of every message.
            Array.Copy(tmp, 0, TLVMsg, location, 10);

            location += 10;
            TLVMsg[location] = EquinoxSerial_TLVStructure.TLVOutStructure.version;
            location += 1;
            TLVMsg[location] = EquinoxSerial_TLVStructure.TLVOutStructure.indictor;
            location += 1;
            Array.Copy(EquinoxSerial_TLVStructure.TLVOutStructure.TranCode, 0, TLVMsg, location, 2);
            location += 2;
            Array.Copy(EquinoxSerial_TLVStructure.TLVOutStructure.RespCode, 0, TLVMsg, location, 2);
            location += 2;
            TLVMsg[location] = EquinoxSerial_TLVStructure.TLVOutStructure.MoreIndicator;
            location++;
            TLVMsg[location] = 0x1C;
            location++;

            // Each field is two tag bytes, then the value length as two bytes from
            // ConvertBigIntToBcd, then the value bytes.
            foreach (var tlv in EquinoxSerial_TLVStructure.TLVOutStructure.fields)
            {
                Array.Copy(tlv.tag, 0, TLVMsg, location, 2);
                location += 2;
                int valueLength = tlv.value.Length;
                byte[] lengthtmp = Utility.ConvertBigIntToBcd(valueLength, 2);
                Array.Copy(lengthtmp, 0, TLVMsg, location, 2);
                location += 2;
                Array.Copy(tlv.value, 0, TLVMsg, location, valueLength);
                location += valueLength;
                // The separator 0x1C goes between fields but not after the final list entry. With
                // no fields at all, the header's 0x1C sits directly before ETX.
                if (tlv != EquinoxSerial_TLVStructure.TLVOutStructure.fields[EquinoxSerial_TLVStructure.TLVOutStructure.fields.Count - 1])
                {
                    TLVMsg[location] = 0x1C;
                    location++;
                }
            }

            TLVMsg[location] = Serial_ETX;
            location++;

            // The length excludes STX, the two length bytes themselves and ETX. With no fields,
            // ETX lands at offset 21 and location becomes 22, so 18 is written, covering offsets 3
            // to 20.
            byte[] lengthbyte = Utility.ConvertBigIntToBcd(location - 4, 2);
            Array.Copy(lengthbyte, 0, TLVMsg, 1, 2);

            // The LRC input runs from offset 1 through ETX, so it covers the length bytes and ETX
            // but not STX.
            byte[] CalcLRCbuf = new byte[location - 1];

            Array.Copy(TLVMsg, 1, CalcLRCbuf, 0, location - 1);
            TLVMsg[location] = EquinoxSerial_TLVUtility.GetLRC(CalcLRCbuf);
            location++;

            byte[] tobesent = new byte[location];
            Array.Copy(TLVMsg, 0, tobesent, 0, location);

            return tobesent;
        }

	#region EquinoxSerial-UpdateConfig
        /// <summary>
        /// Sets one setting in the EquinoxSerial section under the CTIS root of
        /// CTISFunctions.ConfigFile, saving the file each time a matching element is changed.
        /// </summary>
        public static void EquinoxSerial_updateServiceConfig(string key, string value)
        {
            System.Xml.XmlDocument myXmlDoc = new System.Xml.XmlDocument();
            bool foundit = false;

            // A load failure is logged and the method continues with the empty document.
            try
            {
                myXmlDoc.Load(CTISFunctions.ConfigFile);
            }
            catch (Exception ex)
            {
                WinLog.WriteWarning("open file error " + ex.Message);
            }

            System.Xml.XmlNode snode = myXmlDoc.SelectSingleNode("CTIS");

            // Every EquinoxSerial section and every child named exactly key is updated, not just
            // the first.
            foreach (System.Xml.XmlNode node1 in snode.ChildNodes)
	    {
                if (node1.Name == "EquinoxSerial")
                {
                    foreach (System.Xml.XmlNode xn in node1.ChildNodes)
                    {
                        if (xn.Name.Equals(key))
                        {
                            xn.InnerText = value;
                            myXmlDoc.Save(CTISFunctions.ConfigFile);
                            foundit = true;
                        }
                    }
                }
            }

            // When no element matched, a new EquinoxSerial section is appended holding all eight
            // setting elements, with only the one named key filled. This also happens when a
            // section exists without that element, so the new section sits beside the old one. A
            // key outside the eight names yields a section of empty elements.
            if (!foundit)
            {
                System.Xml.XmlElement bodynode = myXmlDoc.CreateElement("EquinoxSerial");
                System.Xml.XmlElement COMPort = myXmlDoc.CreateElement("COMPort"); if (key == "COMPort") { COMPort.InnerText = value; }
                System.Xml.XmlElement Parity = myXmlDoc.CreateElement("Parity"); if (key == "Parity") { Parity.InnerText = value; }
                System.Xml.XmlElement Stopbits = myXmlDoc.CreateElement("Stopbits"); if (key == "Stopbits") { Stopbits.InnerText = value; }
                System.Xml.XmlElement Databits = myXmlDoc.CreateElement("Databits"); if (key == "Databits") { Databits.InnerText = value; }
                System.Xml.XmlElement Baudrate = myXmlDoc.CreateElement("Baudrate"); if (key == "Baudrate") { Baudrate.InnerText = value; }
                System.Xml.XmlElement ReadTimeout = myXmlDoc.CreateElement("ReadTimeout"); if (key == "ReadTimeout") { ReadTimeout.InnerText = value; }
                System.Xml.XmlElement WriteTimeout = myXmlDoc.CreateElement("WriteTimeout"); if (key == "WriteTimeout") { WriteTimeout.InnerText = value; }
                System.Xml.XmlElement SignatureCaptureData = myXmlDoc.CreateElement("SignatureCaptureData"); if (key == "SignatureCaptureData") { SignatureCaptureData.InnerText = value; }
                bodynode.AppendChild(COMPort);
                bodynode.AppendChild(Parity);
                bodynode.AppendChild(Stopbits);
                bodynode.AppendChild(Databits);
                bodynode.AppendChild(Baudrate);
                bodynode.AppendChild(ReadTimeout);
                bodynode.AppendChild(WriteTimeout);
                bodynode.AppendChild(SignatureCaptureData);
                snode.AppendChild(bodynode);
                myXmlDoc.Save(CTISFunctions.ConfigFile);
            }
        }
        #endregion
    }
}

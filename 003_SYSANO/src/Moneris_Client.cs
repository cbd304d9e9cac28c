/*
 * Connects incoming JSON requests to a payment terminal reached through SocketClient, and to the
 * Moneris section of the service's XML config. Moneris_AdminMapping handles admin commands. Init
 * copies the terminal address and port from config into SocketClient's static settings, and
 * GetConfig and SetConfig hand config.xml requests to the config helpers. process packs a
 * transaction request with Packer, sends it, reads the reply through monerisRecv, fetches the
 * final reply when receipt data comes first, and unpacks the result. Outcomes are reported through
 * ServiceResponse.SendResult as numeric result codes, not as return values.
 */
using SYSANO.Moneris;
using Newtonsoft.Json.Linq;
using System;
using System.Xml;
using Newtonsoft.Json;
using System.Collections.Generic;



namespace SYSANO
{
    public class Moneris_Client
    {
        private static WindowsEventLog WinLog = new WindowsEventLog();
        /// <summary>
        /// The methods shown do not use these fields; Moneris_AdminMapping declares locals with the
        /// same names, which hide them.
        /// </summary>
        public static string terminalip;
        public static string terminalport;
        /// <summary>
        /// Dispatches on Command. Unknown commands get -0001, and GetConfig or SetConfig with any
        /// file name other than config.xml get 5002.
        /// </summary>
        public static void Moneris_AdminMapping(inJson inPar)
        {
            string Command = inPar.Command;
            string type = inPar.Type;
            string posModel = inPar.POSModel;
            string FileName = inPar.FileName;
            string terminalip = inPar.IPAddress;
            string terminalport = inPar.Port;
            SocketClient msc = new SocketClient();
            WinLog.WriteInfo("Enter Moneris Admin Mapping, command: " + Command);
            switch (Command)
            {
                case "Init":
                    {
                        // GetMonerisConfig returns "ERR" when the file cannot be opened and an
                        // empty string when the node is missing. Either value makes Int32.Parse
                        // throw, so both cases end as 6001. The address is assigned before the
                        // parse, so it changes even when the port is rejected.
                        terminalip = GetMonerisConfig(CTISFunctions.ConfigFile, "TerminalIP");
                        terminalport = GetMonerisConfig(CTISFunctions.ConfigFile, "TerminalPort");
                        try
                        {
                            SocketClient.address = terminalip;
                            SocketClient.port = Int32.Parse(terminalport);
                        }
                        catch
                        {
                            ServiceResponse.SendResult(type, Command, posModel, inPar.CustomParam, "6001", "Init Failed");
                            break;
                        }
                        ServiceResponse.SendResult(type, Command, posModel, inPar.CustomParam, "6000", "Init executed");
                        break;
                    }
                case "GetConfig":
                    switch (FileName)
                    {
                        case "config.xml":
                            Moneris_GetServiceConfig(inPar);
                            break;
                        default:
                            WinLog.WriteWarning("File " + inPar.FileName + " is not supported now");
                            ServiceResponse.SendResult(type, Command, posModel, inPar.CustomParam, "5002", "File " + inPar.FileName + " is not supported now");
                            break;
                    }
                    break;
                case "SetConfig":
                    switch (FileName)
                    {
                        case "config.xml":
                            Moneris_SetServiceConfig(inPar);
                            break;
                        default:
                            WinLog.WriteWarning("File " + inPar.FileName + " is not supported now");
                            ServiceResponse.SendResult(type, Command, posModel, inPar.CustomParam, "5002", "File " + inPar.FileName + " is not supported now");
                            break;
                    }
                    break;
                default:
                    ServiceResponse.SendResult(type, Command, posModel, inPar.CustomParam, "-0001", "Unrecognized Admin Command!");
                    break;

            }
        }
        /// <summary>
        /// Runs one transaction round trip. Result codes: 2003 if packing threw, 2004 if the
        /// connection failed, 2005 if the send failed, 2006 if nothing was received, 2000 on
        /// success with the unpacked JSON, and 2001 for any other status, with the status text as
        /// Error.
        /// </summary>
        public static void process(inJson inpar)
        {
            byte[] rsp;
            byte[] status = new byte[2];
            // Every case that goes on to send replaces this buffer with the packer's own array.
            byte[] reqmsg = new byte[1024];
            byte[] fmtreceiptReq = new byte[] { 0x39, 0x39, 0x30 };

            Packer pk = new Packer();
            ReceiptData rd = new ReceiptData();
            TransResponse trs = new TransResponse();

            SocketClient msc = new SocketClient();
            Commander cd = inpar.cmder;
            int rs;
            try
            {
                // transtype is matched case-insensitively. An unrecognised type returns without
                // sending anything or reporting a result.
                switch (cd.transtype.ToUpper())
                {
                    case "PURCHASE":
                        reqmsg = pk.packPurchase(cd.amount, cd.tender, cd.clerkID, cd.invoice, cd.upay);
                        break;
                    case "PURCHASECORRECTION":
                        reqmsg = pk.packpurchaseCorrection(cd.amount, cd.tender, cd.clerkID, cd.invoice, cd.authcode, cd.upay);
                        break;
                    case "REFUND":
                        reqmsg = pk.packrefund(cd.amount, cd.tender, cd.clerkID, cd.invoice, cd.authcode, cd.enrexref, cd.upay, cd.dccflg);
                        break;
                    case "REFUNDCORRECTION":
                        reqmsg = pk.packrefundCorrection(cd.amount, cd.tender, cd.clerkID, cd.invoice, cd.authcode, cd.upay);
                        break;
                    case "PREAUTH":
                        reqmsg = pk.packPreauth(cd.amount, cd.tender, cd.clerkID, cd.invoice, cd.upay);
                        break;
                    case "ADVICE":
                        WinLog.WriteInfo("packing ADVICE " + cd.seqnum);
                        reqmsg = pk.packadvice(cd.amount, cd.tender, cd.clerkID, cd.invoice, cd.authcode, cd.seqnum, cd.upay, cd.dccflg);
                        break;
                    case "BALANCE":
                        reqmsg = pk.packBalance("0");
                        break;
                    case "CLOSE":
                        reqmsg = pk.packClose(cd.clerkID, "1");
                        break;
                    default:
                        return;
                }
            }
            catch (Exception ex)
            {
                ServiceResponse.SendResult(inpar.Type, inpar.Command, inpar.POSModel, inpar.CustomParam, "2003", ex.Message);
                return;
            }
            rs = msc.start();
            if (rs != 0)
            {
                ServiceResponse.SendResult(inpar.Type, inpar.Command, inpar.POSModel, inpar.CustomParam, "2004", "Socket Connection Error");
                return;
            }
            rs = msc.sendMsg(reqmsg);

            if (rs != 0)
            {
                ServiceResponse.SendResult(inpar.Type, inpar.Command, inpar.POSModel, inpar.CustomParam, "2005", "Socket send Msg Error");
                return;
            }
            // monerisRecv discards replies until one passes its index-2 check, and returns null
            // when a receive fails.
            rsp = monerisRecv(msc);
            if (rsp == null || rsp.Length == 0)
            {
                ServiceResponse.SendResult(inpar.Type, inpar.Command, inpar.POSModel, inpar.CustomParam, "2006", "Socket receive Msg Error");
                return;
            }
            if (rsp != null && rsp.Length != 0)
            {
                Utility.dumpData("process result msg content", rsp, rsp.Length);
            }
            // The first two bytes are the status, converted to text and parsed as an integer. A
            // status of 99 means receipt data came first and the final result must still be
            // requested; 0, 1, 10 and 11 count as success.
            Buffer.BlockCopy(rsp, 0, status, 0, 2);
            rs = Int32.Parse(Utility.bytostring(status));
            if (rs == 99)
            {
                rd = pk.receiptunpack(rsp);
                WinLog.WriteInfo("receiptData");
                WinLog.WriteInfo(rd.description());
                // After logging the receipt, waits one second, sends the fixed fmtreceiptReq
                // bytes, and reads the next reply straight from receiveMsg, without monerisRecv's
                // filtering.
                System.Threading.Thread.Sleep(1000);
                msc.sendMsg(fmtreceiptReq);
                rsp = msc.receiveMsg();
                // The status is refreshed only when the new reply has at least two bytes. A
                // one-byte reply leaves rs at 99, which falls into the 2001 branch with the
                // earlier status text.
                if (rsp != null && rsp.Length >= 2)
                {
                    Buffer.BlockCopy(rsp, 0, status, 0, 2);
                    rs = Int32.Parse(Utility.bytostring(status));
                }
                if (rsp != null && rsp.Length != 0)
                {
                    Utility.dumpData("after send print command", rsp, rsp.Length);
                    if ((rs == 0) || (rs == 1) || (rs == 10) || (rs == 11))
                    {
                        // CLOSE replies are decoded with closeunpack into batch data, and every
                        // other type with unpack into a TransResponse, the same as in the
                        // non-receipt branch below.
                        if (cd.transtype.ToUpper() == "CLOSE")
                        {
                            CloseBatch cb = pk.closeunpack(rsp);
                            WinLog.WriteInfo("close detail after receipt data");
                            WinLog.WriteInfo(cb.description());
                            JObject result = JObject.Parse(cb.getJSON());
                            ServiceResponse.SendResult(inpar.Type, inpar.Command, inpar.POSModel, inpar.CustomParam, "2000", "operation Complete", result);
                        }
                        else
                        {
                            trs = pk.unpack(rsp);
                            WinLog.WriteInfo("transaction response after receipt data");
                            WinLog.WriteInfo(trs.description());
                            JObject result = JObject.Parse(trs.getJson());
                            ServiceResponse.SendResult(inpar.Type, inpar.Command, inpar.POSModel, inpar.CustomParam, "2000", "operation Complete", result);
                        }
                    }
                    else
                    {
                        WinLog.WriteInfo("unknow status return error");
                        // The error object is built by wrapping the status text in a JSON string
                        // literal.
                        JObject result1 = JObject.Parse("{\"Error\":\"" + Utility.bytostring(status) + "\"}");
                        ServiceResponse.SendResult(inpar.Type, inpar.Command, inpar.POSModel, inpar.CustomParam, "2001", "operation Failed", result1);
                    }

                }
                else
                {
                    WinLog.WriteInfo("null data return error");
                    JObject result = JObject.Parse("{\"Error\":\"" + Utility.bytostring(status) + "\"}");
                    ServiceResponse.SendResult(inpar.Type, inpar.Command, inpar.POSModel, inpar.CustomParam, "2001", "operation Failed", result);
                }
                WinLog.WriteInfo("receipt data section");
            }
            else if ((rs == 0) || (rs == 1) || (rs == 10) || (rs == 11))
            {
                if (cd.transtype.ToUpper() == "CLOSE")
                {
                    CloseBatch cb = pk.closeunpack(rsp);
                    WinLog.WriteInfo("close detail");
                    WinLog.WriteInfo(cb.description());
                    JObject result = JObject.Parse(cb.getJSON());
                    ServiceResponse.SendResult(inpar.Type, inpar.Command, inpar.POSModel, inpar.CustomParam, "2000", "operation Complete", result);
                }
                else
                {
                    trs = pk.unpack(rsp);
                    WinLog.WriteInfo("transaction response");
                    WinLog.WriteInfo(trs.description());
                    JObject result = JObject.Parse(trs.getJson());
                    ServiceResponse.SendResult(inpar.Type, inpar.Command, inpar.POSModel, inpar.CustomParam, "2000", "operation Complete", result);
                }
            }
            else
            {
                JObject result = JObject.Parse("{\"Error\":\"" + Utility.bytostring(status) + "\"}");
                ServiceResponse.SendResult(inpar.Type, inpar.Command, inpar.POSModel, inpar.CustomParam, "2001", "operation Failed", result);
            }

            msc.close();


        }
        /// <summary>
        /// Reads one reply, then keeps reading while the byte at index 2 is not 0x30, logging each
        /// skipped reply. Returns null when the first read is null or empty, or when a later read
        /// is null or shorter than three bytes.
        /// </summary>
        public static byte[] monerisRecv(SocketClient msc)
        {
            WinLog.WriteInfo("in MonerisReceiv");
            byte[] rsp = msc.receiveMsg();
            if ((rsp == null) || (rsp.Length == 0))
            {
                WinLog.WriteInfo("receive error msg is null");
                return null;
            }
            while (rsp[2] != 0x30)
            {
                Utility.dumpData("msg[2] is not match", rsp, rsp.Length);
                rsp = msc.receiveMsg();
                if ((rsp == null) || (rsp.Length < 3))
                {
                    WinLog.WriteInfo("receive error msg is null");
                    return null;
                }
            }
            WinLog.WriteInfo("end MonerisReceiv");
            return rsp;
        }
        /// <summary>
        /// Expects JSONparameter to be a flat JSON object of string keys and values. Each pair goes
        /// through CTISFunctions.UpdateServiceConfigXml in order, so an exception midway leaves the
        /// earlier keys already written and reports 5002 with the exception message.
        /// </summary>
        public static void Moneris_SetServiceConfig(inJson inPar)
        {
            try
            {
                var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(inPar.JSONparameter.ToString());
                foreach (KeyValuePair<string, string> pair in data)
                {
                    CTISFunctions.UpdateServiceConfigXml(pair.Key, pair.Value);
                }
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5000", "Update complete");
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Set config.xml get exception: " + e.Message);
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5002", "Set config.xml get exception: " + e.Message);
            }
        }

        /// <summary>
        /// Sets the text of every child named key under any Moneris element of the CTIS root,
        /// saving after each match. If nothing matched, it appends a new Moneris element with
        /// TerminalIP and TerminalPort children and fills only the one named by key. This append
        /// also happens when a Moneris element exists but lacks that key, and for any other key
        /// both new children stay empty.
        /// </summary>
        public static void updateMonerisConfig(string key, string value)
        {
            XmlDocument doc = new XmlDocument();
            bool flag = false;
            try
            {
                doc.Load(CTISFunctions.ConfigFile);
            }
            catch (Exception e)
            {
                WinLog.WriteWarning("open file error " + e.Message);
            }
            XmlNode root = doc.SelectSingleNode("CTIS");
            foreach (XmlNode each in root.ChildNodes)
            {
                if (each.Name == "Moneris")
                {
                    foreach (XmlNode sub in each.ChildNodes)
                    {
                        if (sub.Name.Equals(key))
                        {
                            sub.InnerText = value;
                            doc.Save(CTISFunctions.ConfigFile);
                            flag = true;
                        }
                    }
                }
            }
            if (!flag)
            {
                XmlElement monerisElement = doc.CreateElement("Moneris");
                XmlElement terminalIpElement = doc.CreateElement("TerminalIP");
                if (key == "TerminalIP")
                {
                    terminalIpElement.InnerText = value;
                }
                XmlElement terminalPortElement = doc.CreateElement("TerminalPort");
                if (key == "TerminalPort")
                {
                    terminalPortElement.InnerText = value;
                }
                monerisElement.AppendChild(terminalIpElement);
                monerisElement.AppendChild(terminalPortElement);
                root.AppendChild(monerisElement);
                doc.Save(CTISFunctions.ConfigFile);
            }
        }

        /// <summary>
        /// Returns the inner text of the first child named Node under a Moneris element of the CTIS
        /// root. Returns "ERR" when the file cannot be loaded and an empty string when no such
        /// child exists.
        /// </summary>
        public static string GetMonerisConfig(string FilePath, string Node)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(FilePath);
            }
            catch (Exception e)
            {
                WinLog.WriteInfo("Open config.xml get exception: " + e.Message);
                return "ERR";
            }
            XmlNode root = doc.SelectSingleNode("CTIS");
            foreach (XmlNode each in root.ChildNodes)
            {
                if (each.Name == "Moneris")
                {
                    foreach (XmlNode sub in each.ChildNodes)
                    {
                        if (sub.Name.Equals(Node))
                        {
                            return sub.InnerText;
                        }
                    }
                }
            }
            return "";
        }


        /// <summary>
        /// Looks up each requested key with CTISFunctions.GetServiceConfigNodeValue and returns
        /// every value, failures included, in Result. The values "ERR" and "NOT FOUND" count as
        /// failures.
        /// </summary>
        public static void Moneris_GetServiceConfig(inJson inPar)
        {
            int Get_OK = 0; int Get_ERR = 0;
            JObject Result = new JObject();
            var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(inPar.JSONparameter.ToString());
            if (data != null)
            {
                foreach (KeyValuePair<string, string> pair in data)
                {
                    string send;
                    send = CTISFunctions.GetServiceConfigNodeValue(pair.Key);
                    WinLog.WriteWarning(pair.Key + " : " + send);
                    if ((send.Equals("ERR")) || (send.Equals("NOT FOUND")))
                    {
                        Get_ERR++;
                    }
                    else
                    {
                        Get_OK++;
                    }
                    Result.Add(pair.Key, send);
                }
                // The code is 5000 when every lookup succeeded, 5002 when only some did and 5003
                // when none did. Example: three keys with one NOT FOUND give Get_OK 2 and Get_ERR
                // 1, so 5002. An empty object leaves both counts at zero and also gives 5003.
                if (Get_ERR > 0)
                {
                    if (Get_OK > 0)
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5002", "Get value partly succeed", Result);
                    }
                    else
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5003", "Get value failed", Result);
                    }
                }
                else
                {
                    if (Get_OK > 0)
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5000", "Get value succeed", Result);
                    }
                    else
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5003", "Get value failed", Result);
                    }
                }
            }
            else
            {
                // Reached when deserialization yields null, for example when the parameter is a
                // JSON null.
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5001", "Get config parameter failed");
            }
        }


    }
}

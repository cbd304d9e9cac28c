using System;
using System.Timers;
using System.Xml;
using Newtonsoft.Json.Linq;
using Zaltavex.ChipDna;

namespace SYSANO
{
    /// <summary>
    /// The service's shared state and functions: install paths, the till request parser and the
    /// dispatcher to the terminal families, the service settings in config.xml, the ChipDNA server
    /// start/stop check and the data-receiving watchdog.
    /// </summary>
    public static class CTISFunctions
    {
        /// <summary>
        /// Install folder with a trailing separator; config.xml (root CTIS) and chipdna.config.xml
        /// (root ChipDnaServer) in it.
        /// </summary>
        public static string Path;
        public static string ConfigFile;
        public static string ServerConfigFile;

        /// <summary>
        /// Set while a StartServer or StopServer waits for the ChipDNA server; ServerProcess names it.
        /// </summary>
        public static bool ServerInOperation;
        public static string ServerProcess;
        public static Timer Starttm;
        public static Timer stoptm;

        /// <summary>
        /// The 5 s server check gives up after this many checks (30 s).
        /// </summary>
        private const int ServerChecks = 6;
        private static int serverChecks;

        /// <summary>
        /// Without a command to or an event from the ChipDNA link for this long, the watchdog warns.
        /// </summary>
        private const int DataReceivingTimeout = 5 * 60 * 1000;
        private static Timer dataReceivingTimer;

        private static Zaltavex_Client zaltavexClient;
        private static NMI_Client nmiClient;
        private static WindowsEventLog WinLog = new WindowsEventLog();

        /// <summary>
        /// Reads a till request: {"Type": "Admin"|"Transaction", "Command", "POSModel", "FileName",
        /// "IPAddress", "Port", "CustomParam": {..}, "Parameters": {..}, "header": {..}, "data": {..},
        /// "Indicator"}. Parameters is handed on as JSON (JSONparameter, {} when absent), as a ChipDNA
        /// parameter set and as a Moneris Commander; header and data go to the Equinox socket
        /// terminal, Indicator to the Equinox serial one.
        /// </summary>
        public static inJson ParseRequest(string message)
        {
            JObject request = JObject.Parse(message);
            inJson inPar = new inJson();
            inPar.Type = (string)request["Type"];
            inPar.Command = (string)request["Command"];
            inPar.POSModel = (string)request["POSModel"];
            inPar.FileName = (string)request["FileName"];
            inPar.IPAddress = (string)request["IPAddress"];
            inPar.Port = (string)request["Port"];
            inPar.CustomParam = request["CustomParam"] as JObject;
            JObject parameters = request["Parameters"] as JObject;
            inPar.JSONparameter = parameters ?? new JObject();
            if (parameters != null)
            {
                inPar.parameterset = new ParameterSet();
                foreach (JProperty parameter in parameters.Properties())
                {
                    inPar.parameterset.Add(parameter.Name, parameter.Value.ToString());
                }
                inPar.cmder = parameters.ToObject<Moneris.Commander>();
            }
            inPar.EquinoxSocket_Header = request["header"] as JObject;
            inPar.EquinoxSocket_body = request["data"] as JObject;
            inPar.EquinoxSerial_indicator = (string)request["Indicator"];
            return inPar;
        }

        /// <summary>
        /// Hands a request to its family's admin or transaction mapping, which replies. An unknown
        /// Type or POSModel is answered -0001, a command that throws 2001 with the exception.
        /// </summary>
        public static void Dispatch(inJson inPar)
        {
            string family = CheckPOSModel(inPar.POSModel);
            try
            {
                if (inPar.Type == "Admin")
                {
                    switch (family)
                    {
                        case "Zaltavex": Zaltavex_Client.ZaltaVex_AdminMapping(inPar); return;
                        case "Moneris": Moneris_Client.Moneris_AdminMapping(inPar); return;
                        case "EquinoxSocket": EquinoxSocket_Client.EquonixSocket_AdminMapping(inPar); return;
                        case "EquinoxSerial": EquinoxSerial_Client.EquinoxSerial_AdminMapping(inPar); return;
                        case "NMI": NMI().NMI_AdminMapping(inPar); return;
                    }
                }
                else if (inPar.Type == "Transaction")
                {
                    switch (family)
                    {
                        case "Zaltavex": Zaltavex_TransMapping(inPar); return;
                        case "Moneris": Moneris_Client.process(inPar); return;
                        case "EquinoxSocket": EquinoxSocket_Client.EquonixSocket_SendTrans(inPar); return;
                        case "EquinoxSerial": EquinoxSerial_Client.EquinoxSerial_TransMapping(inPar); return;
                        case "NMI": NMI().NMI_TransMapping(inPar); return;
                    }
                }
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "-0001", "Unsupported Type or POSModel!");
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog(inPar.Command + " get exception: " + e);
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "2001", inPar.Command + " failed: " + e.Message);
            }
        }

        /// <summary>
        /// The terminal family of a POSModel: a family name, or a ChipDNA payment device model
        /// (iPP350, Miura-M010, as PortScan tells them apart); "" for anything else.
        /// </summary>
        public static string CheckPOSModel(string posModel)
        {
            switch (posModel)
            {
                case "Zaltavex":
                case "iPP350":
                case "Miura-M010":
                    return "Zaltavex";
                case "Moneris":
                case "EquinoxSocket":
                case "EquinoxSerial":
                case "NMI":
                    return posModel;
                default:
                    return "";
            }
        }

        /// <summary>
        /// ChipDNA transactions, named as the ClientLib's requests, on the client that Init made.
        /// </summary>
        private static void Zaltavex_TransMapping(inJson inPar)
        {
            Zaltavex_Client client = zaltavexClient;
            if (client == null)
            {
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "2001", "ChipDNA client is not initialised, send Init first!");
                return;
            }
            switch (inPar.Command)
            {
                case "StartTransaction": client.PerformStartTransaction(inPar); break;
                case "ConfirmTransaction": client.PerformConfirmTransaction(inPar); break;
                case "VoidTransaction": client.PerformVoidTransaction(inPar); break;
                case "TerminateTransaction": client.PerformTerminateTransaction(inPar); break;
                case "UpdateTransactionParameters": client.DoUpdateTransaction(inPar); break;
                case "ContinueTransaction": client.PerformContinueTransaction(inPar); break;
                case "ContinueVoiceReferral": client.PerformVoiceReferral(inPar); break;
                case "ContinueDeferredAuthorization": client.PerformDeferredAuthorization(inPar); break;
                case "LinkedRefundTransaction": client.PerformLinkedRefundTransaction(inPar); break;
                case "ReleaseCard": client.PerformReleaseCard(inPar); break;
                case "GetStatus": client.GetStatus(inPar); break;
                case "GetCardStatus": client.GetCardStatus(inPar); break;
                case "GetCardDetails": client.PerformGetCardDetails(inPar); break;
                case "GetTransactionInformation": client.PerformGetTransactionInformation(inPar); break;
                case "SetIdleMessage": client.SetIdleMessage(inPar); break;
                case "RequestTmsUpdate": client.RequestTmsUpdate(inPar); break;
                case "GetVersion": client.GetVersion(inPar); break;
                default:
                    ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "-0001", "Unrecognized Transaction Command!");
                    break;
            }
        }

        /// <summary>
        /// The one Ingenico terminal driver, made on first use.
        /// </summary>
        private static NMI_Client NMI()
        {
            if (nmiClient == null)
            {
                nmiClient = new NMI_Client();
            }
            return nmiClient;
        }

        /// <summary>
        /// Makes the ChipDNA client for the first terminal of chipdna.config.xml, at the server's
        /// Socket (host:port); it replaces any earlier one.
        /// </summary>
        public static bool Zaltavex_ClientInit()
        {
            try
            {
                string terminalId = Zaltavex_Server.GetServerConfigNodeValue("TerminalId");
                string[] socket = Zaltavex_Server.GetServerConfigNodeValue("Socket").Split(':');
                Zaltavex_Client client = new Zaltavex_Client(terminalId, socket[0], int.Parse(socket[1]), null, false);
                if (zaltavexClient != null)
                {
                    zaltavexClient.close();
                }
                zaltavexClient = client;
                return true;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Zaltavex client init get exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Every 5 s after StartServer or StopServer: once the ChipDNA server has reached the state
        /// asked for, or after 30 s, tells the till (2000 or 2001) and frees the next server operation.
        /// </summary>
        public static void timer_process(object sender, ElapsedEventArgs e)
        {
            bool starting = ServerProcess == "StartServer";
            bool reached = false;
            string failure = "";
            try
            {
                reached = Zaltavex_Server.isserverrun(true) == starting;
            }
            catch (Exception ex)
            {
                failure = ": " + ex.Message;
            }
            if (!reached && failure == "" && ++serverChecks < ServerChecks)
            {
                return;
            }
            (starting ? Starttm : stoptm).Stop();
            serverChecks = 0;
            ServiceResponse.SendResult("Admin", ServerProcess, null, null, reached ? "2000" : "2001",
                reached ? ServerProcess + " succeed" : ServerProcess + " failed" + failure);
            ServerInOperation = false;
        }

        /// <summary>
        /// Restarts the data-receiving watchdog; the first call arms it.
        /// </summary>
        public static void ResetDataReceivingTimer()
        {
            if (dataReceivingTimer == null)
            {
                dataReceivingTimer = new Timer(DataReceivingTimeout);
                dataReceivingTimer.AutoReset = false;
                dataReceivingTimer.Elapsed += (sender, e) => WinLog.WriteWarning("No data from the ChipDNA link for " + DataReceivingTimeout / 1000 + " s");
            }
            dataReceivingTimer.Stop();
            dataReceivingTimer.Start();
        }

        /// <summary>
        /// The text of the first element of config.xml with that name; "ERR" when the file can't be
        /// read, "NOT FOUND" when there's no such element.
        /// </summary>
        public static string GetServiceConfigNodeValue(string key)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(ConfigFile);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Open config.xml get exception: " + e.Message);
                return "ERR";
            }
            try
            {
                XmlNode node = doc.SelectSingleNode("/CTIS//" + key);
                return node == null ? "NOT FOUND" : node.InnerText;
            }
            catch (System.Xml.XPath.XPathException)
            {
                return "NOT FOUND";
            }
        }

        /// <summary>
        /// config.xml reads and writes are the same for every family.
        /// </summary>
        public static void GetServiceConfig(inJson inPar)
        {
            Moneris_Client.Moneris_GetServiceConfig(inPar);
        }

        public static void SetServiceConfig(inJson inPar)
        {
            Moneris_Client.Moneris_SetServiceConfig(inPar);
        }

        /// <summary>
        /// Sets one value of config.xml: the Moneris and Equinox serial settings in their sections,
        /// any other key at the top, where it must already be.
        /// </summary>
        public static void UpdateServiceConfigXml(string key, string value)
        {
            switch (key)
            {
                case "TerminalIP":
                case "TerminalPort":
                    Moneris_Client.updateMonerisConfig(key, value);
                    break;
                case "COMPort":
                case "Parity":
                case "Stopbits":
                case "Databits":
                case "Baudrate":
                case "ReadTimeout":
                case "WriteTimeout":
                case "SignatureCaptureData":
                    EquinoxSerial_Client.EquinoxSerial_updateServiceConfig(key, value);
                    break;
                default:
                    XmlDocument doc = new XmlDocument();
                    doc.Load(ConfigFile);
                    XmlNode node = doc.SelectSingleNode("/CTIS/" + key);
                    if (node == null)
                    {
                        throw new ArgumentException("config.xml has no " + key);
                    }
                    node.InnerText = value;
                    doc.Save(ConfigFile);
                    break;
            }
        }

        /// <summary>
        /// Sets the values of chipdna.config.xml named in the parameter set, each the first element
        /// of that name holding a value (so the first terminal, device and TMS server, as read).
        /// 5000 all set, 5002 some, 5003 none.
        /// </summary>
        public static void SetServerConfig(inJson inPar)
        {
            int updated = 0, missed = 0;
            JObject result = new JObject();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(ServerConfigFile);
                if (inPar.parameterset != null)
                {
                    foreach (Parameter para in inPar.parameterset.ToList())
                    {
                        XmlNode node = doc.SelectSingleNode("/ChipDnaServer//" + para.Key);
                        if (node == null || node.SelectSingleNode("*") != null)
                        {
                            missed++;
                            result[para.Key] = "NOT FOUND";
                            continue;
                        }
                        node.InnerText = para.Value;
                        updated++;
                        result[para.Key] = para.Value;
                    }
                }
                doc.Save(ServerConfigFile);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Set chipdna.config.xml get exception: " + e.Message);
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5002", "Set chipdna.config.xml get exception: " + e.Message, result);
                return;
            }
            if (updated > 0 && missed == 0)
            {
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5000", "Update complete", result);
            }
            else if (updated > 0)
            {
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5002", "Update partly succeed", result);
            }
            else
            {
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5003", "Update failed", result);
            }
        }
    }
}

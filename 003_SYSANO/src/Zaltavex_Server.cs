/*
 * Controls the ChipDNA server, either as the Windows service Zaltavex-ChipDNAServer or as a
 * ChipDnaServer process, chosen by the isService flag, and reads its settings from
 * CTISFunctions.ServerConfigFile. killserver, runserver and isserverrun each branch on that same
 * flag, so a caller must pass the value that matches how the server is installed. GetServerConfig
 * answers a config request by looking up each requested key through GetServerConfigNodeValue,
 * which reloads the XML file on every call. It then replies with a result code based on how many
 * lookups succeeded.
 */
using System;
using System.Linq;
using System.Xml;
using System.ServiceProcess;
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace SYSANO
{
    class Zaltavex_Server
    {
        private static WindowsEventLog WinLog = new WindowsEventLog();

	/// <summary>
	/// In service mode, a stop is requested whenever the status is anything but Stopped, without
	/// waiting for it to finish; exceptions from Stop are logged. In process mode, every process
	/// named ChipDnaServer is killed, and exceptions from Kill are not caught here.
	/// </summary>
	public static void killserver(bool isService) {
            if (isService)
            {
                ServiceController _serviceCtrl = new ServiceController("Zaltavex-ChipDNAServer");

                if (!_serviceCtrl.Status.Equals(ServiceControllerStatus.Stopped))
                {
                    try
                    {
                        _serviceCtrl.Stop();
                        _serviceCtrl.Refresh();
                    }
                    catch (Exception ex)
                    {
                        WinLog.WriteErrorLog("Stop ChipDNAServer get exception: " + ex.Message);
                    }
                }
            }
            else
            {
                Process[] _TxnProc = Process.GetProcessesByName("ChipDnaServer");

                foreach (var eachProc in _TxnProc)
                {
                    eachProc.Kill();
                }
            }
        }

	/// <summary>
	/// Service mode starts the service only from the Stopped state, so pending or paused states are
	/// left as they are. Process mode launches chipdnaserver.exe with CTISFunctions.Path as the
	/// working directory; a Win32Exception is logged and other exceptions propagate.
	/// </summary>
	public static void runserver(bool isService)
        {
            if (isService)
            {
                ServiceController _serviceCtrl = new ServiceController("Zaltavex-ChipDNAServer");

                if (_serviceCtrl.Status.Equals(ServiceControllerStatus.Stopped))
                {
                    try
                    {
                        _serviceCtrl.Start();
                        _serviceCtrl.Refresh();
                    }
                    catch (Exception ex)
                    {
                        WinLog.WriteErrorLog("Start ChipDNAServer get exception: " + ex.Message);
                    }
                }
            }
            else
            {
                ProcessStartInfo _ProcessInfo = new ProcessStartInfo();
                _ProcessInfo.FileName = "chipdnaserver.exe";
                _ProcessInfo.WorkingDirectory = CTISFunctions.Path;

                try
                {
                    Process.Start(_ProcessInfo);
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    WinLog.WriteErrorLog("Cannot find chipdnaserver.exe, exception: " + ex.Message);
                }
            }
        }

	/// <summary>
	/// Service mode treats only the Running status as running, so StartPending returns false.
	/// Process mode returns true if any process named ChipDnaServer exists.
	/// </summary>
	public static bool isserverrun(bool isService)
        {
            if (isService)
            {
                ServiceController _serviceCtrl = new ServiceController("Zaltavex-ChipDNAServer");

                if (_serviceCtrl.Status.Equals(ServiceControllerStatus.Running))
                {
                    return true;
                }

                return false;
            }
            else
            {
                Process[] _TxnProc = Process.GetProcessesByName("ChipDnaServer");

                if (_TxnProc.Count() > 0)
                {
                    return true;
                }

                return false;
            }
        }

	/// <summary>
	/// Refresh only reloads the controller's cached status; no start or stop command is sent to the
	/// service.
	/// </summary>
	private static void RebootService()
        {
            ServiceController thisService = new ServiceController("CMS Terminal Integration Service");

            if (thisService.Status == ServiceControllerStatus.Running)
            {
                thisService.Refresh();
            }
        }

	/// <summary>
	/// Result codes are 5001 when every key was found, 5002 when some were, and 5003 when none were
	/// or the set is empty. A null parameterset also replies 5001, but with the failure text and no
	/// values. Example: Socket found plus an unknown key gives totalGets 1 and notGets 1, so the
	/// reply is 5002.
	/// </summary>
	public static void GetServerConfig(inJson inPar)
        {
            int totalGets = 0, notGets = 0;
            var resultValue = new JObject();

            if (inPar.parameterset != null)
            {
                foreach (Zaltavex.ChipDna.Parameter para in inPar.parameterset.ToList())
                {
                    // A stored value that is literally ERR or NOT FOUND also counts as a failure,
                    // since only the returned text is compared.
                    string returnvalue = GetServerConfigNodeValue(para.Key);

                    if (returnvalue.Equals("ERR") || returnvalue.Equals("NOT FOUND"))
                    {
                        notGets++;
                    }
                    else
                    {
                        totalGets++;
                    }
                    // Every key, found or not, appears in the reply with its returned text; a
                    // repeated key makes JObject.Add throw.
                    resultValue.Add(para.Key, returnvalue);
                }

                if (notGets > 0)
                {
                    if (totalGets > 0)
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5002", "Get value partly succeed",resultValue);
                    }
                    else
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5003", "Get value failed",resultValue);
                    }
                }
                else
                {
                    if (totalGets > 0)
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5001", "Get value succeed",resultValue);
                    }
                    else
                    {
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5003", "Get value failed",resultValue);
                    }
                }
            }
            else
            {
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "5001", "Get config parameter failed");
            }
        }

	/// <summary>
	/// Returns the inner text of the named node. It returns "ERR" if the file cannot be loaded and
	/// "NOT FOUND" when the node is missing.
	/// </summary>
	public static string GetServerConfigNodeValue(string nodename)
        {
            // Starts as NOT FOUND, so any path that matches nothing returns it without further
            // assignment.
            string returnvalue = "NOT FOUND";
            XmlDocument xmldoc = new XmlDocument();
            XmlNodeList xmlnodelist;
            try
            {
                // The file is reloaded on each lookup, so the next call sees a value changed on
                // disk.
                xmldoc.Load(CTISFunctions.ServerConfigFile);
            }
            catch(Exception ex)
            {
                WinLog.WriteErrorLog("Open chipdna.config.xml get exception: " + ex.Message);
                return "ERR";
            }
                // The root element must be ChipDnaServer. The lookup path below depends on the
                // requested name, and unknown names give NOT FOUND.
                xmlnodelist = xmldoc.SelectSingleNode("ChipDnaServer").ChildNodes;
                switch (nodename)
                {
                    #region
                    case "MachineName":
                    case "ApplicationIdentifier":
                    case "Socket":
                        // "NOT FOUND" is returned when no child of the root matches the name.
                        if (xmlnodelist.Count > 0)
                        {
                            // The first direct child of the root whose name equals nodename wins;
                            // names are compared case-sensitively.
                            foreach (XmlNode xn in xmlnodelist)
                            {
                                if (xn.Name.Equals(nodename))
                                {
                                    returnvalue = xn.InnerText;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            WinLog.WriteErrorLog("Cannot find " + nodename + " in chipdna.config.xml");
                            returnvalue = "NOT FOUND";
                        }
                        break;
                    #endregion
                    #region
                    case "TerminalId":
                    case "TransactionKey":
                        // Terminal settings are read from the first child of a Terminals element.
                        // The break only leaves the inner loop, so a later Terminals element with
                        // a match overrides an earlier one.
                        foreach (XmlNode xn in xmlnodelist)
                        {
                            if (xn.Name.Equals("Terminals"))
                            {

                                foreach (XmlNode xn1 in xn.ChildNodes[0].ChildNodes)
                                {
                                    if (xn1.Name.Equals(nodename))
                                    {
                                        returnvalue = xn1.InnerText;
                                        break;
                                    }
                                }
                            }
                        }
                        break;
                    #endregion
                    #region
                    case "Id":
                    case "DeviceActive":
                    case "Model":
                    case "Protocol":
                    case "Port":
                    case "Baudrate":
                    case "Parity":
                    case "Stopbits":
                    case "Databits":
                    case "Address":
                    case "StandbyMessage":
                        // Device settings come from Terminals, then its first terminal, then
                        // PaymentDevices, then that element's first child. Only the first terminal
                        // and the first payment device are searched.
                        foreach (XmlNode xn in xmlnodelist)
                        {
                            if (xn.Name.Equals("Terminals"))
                            {

                                foreach (XmlNode xn1 in xn.ChildNodes[0].ChildNodes)
                                {
                                    if (xn1.Name.Equals("PaymentDevices"))
                                    {
                                        foreach(XmlNode xn2 in xn1.ChildNodes[0].ChildNodes)
                                        {
                                            if (xn2.Name.Equals(nodename))
                                            {
                                                returnvalue = xn2.InnerText;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        break;
                    #endregion
                    #region
                    // Server settings come from the first child of Tms/Servers; an empty Servers
                    // element or an empty first server gives NOT FOUND.
                    case "Url":
                    case "Timeout":
                        foreach (XmlNode xn in xmlnodelist)
                        {
                            if (xn.Name.Equals("Tms"))
                            {
                                foreach (XmlNode xn1 in xn.ChildNodes)
                                {
                                    if (xn1.Name.Equals("Servers"))
                                    {
                                        XmlNodeList xnls = xn1.ChildNodes;

                                        if (xnls.Count > 0)
                                        { 
                                            XmlNodeList xnlss = xnls[0].ChildNodes;

                                            if (xnlss.Count > 0)
                                            {
                                                foreach (XmlNode xn2 in xnlss)
                                                {
                                                    if (xn2.Name.Equals(nodename))
                                                    {
                                                        returnvalue = xn2.InnerText;
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                returnvalue = "NOT FOUND";
                                            }
                                        }
                                        else
                                        {
                                            returnvalue = "NOT FOUND";
                                        }
                                    }
                                }
                            }
                        }

                        break;
                    #endregion
                    default:
                        returnvalue = "NOT FOUND";
                        break;
                }
            return returnvalue;
        }
    }
}

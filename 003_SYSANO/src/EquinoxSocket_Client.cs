/*
 * Takes commands from the POS side and drives the socket link to the terminal.
 * EquonixSocket_AdminMapping dispatches admin commands: Init sets up a socket server from service
 * config, StopSocketServer stops the static server, and GetConfig/SetConfig hand config.xml to
 * Moneris_Client. EquonixSocket_SendTrans wraps the request's header and data into one JSON
 * message and sends it through the static server. The reply arrives later through
 * EquinoxSocket_Server, which reports it and reopens the shared AcceptNewTrans gate, so a new
 * transaction is refused while one is outstanding.
 */
using System;
using System.IO;
using System.Linq;

using System.Net;

using Zaltavex.ChipDna;
using Newtonsoft.Json.Linq;

namespace SYSANO
{
    public class EquinoxSocket_Client
    {

        
        private static WindowsEventLog WinLog = new WindowsEventLog();
        /// <summary>
        /// The static server instance that EquonixSocket_SendTrans sends through and
        /// EquonixSocket_StopServer stops.
        /// </summary>
        private static EquinoxSocket_Server SocketServer = new EquinoxSocket_Server();
        public  static String terminalip;
        public  static String terminalport;
        /// <summary>
        /// Holds the request last handed to EquonixSocket_SendTrans, set just before the send.
        /// </summary>
        public static inJson INPAR = null;
        
        


        //Build socket server
        public static void BuildServer(inJson inPar)
        {
 
            string SocketServerIP = CTISFunctions.GetServiceConfigNodeValue("SocketServerIP");
            string SocketServerPort = CTISFunctions.GetServiceConfigNodeValue("SocketServerPort");
            string SocketServerRecvTimeout = CTISFunctions.GetServiceConfigNodeValue("SocketServerRecvTimeout");
          
            // These are fallbacks for a config value that is missing or not a number: int.Parse
            // throws on null or on text, and each catch restores the default. For example, a
            // SocketServerPort of "abc" gives port 55555.
            int  port = 55555;
            int ReceiveTimeout=60000;

            try
            {
                port = int.Parse(SocketServerPort);    
            }
            catch (Exception)
            {
                port = 55555;
            }

            try
            {
                ReceiveTimeout = int.Parse(SocketServerRecvTimeout);
            }
            catch (Exception)
            {
                ReceiveTimeout = 60000;
            }
            EquinoxSocket_Server SocketInstace = new EquinoxSocket_Server();
         


            WinLog.WriteInfo("EquinoxSocket Client is ready for setConnection");
            // The outcome of setConnection picks the reply code: 1001 on success and 1002
            // otherwise. SocketServerIP is passed through unchecked.
            if (SocketInstace.setConnection(SocketServerIP, port, ReceiveTimeout))
            {
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, null, "1001", "Socket Server build success");
            }
            else
            {
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, null, "1002", "Socket Server build failed");
            }

        }



        public static void EquonixSocket_AdminMapping(inJson inPar)
        {
            string COMMAND = inPar.Command;
            string TYPE = inPar.Type;
            string POSMODEL = inPar.POSModel;
            string FILENAME = inPar.FileName;
            string IPAddress = inPar.IPAddress;
            string port = inPar.Port;
            Moneris.SocketClient MONERISClient = new Moneris.SocketClient();


            WinLog.WriteInfo("Enter Equinox Socket Admin Mapping, command: " + COMMAND);
            switch (COMMAND)
            {

                case "Init":
                    
                    // For Init the caller receives two results: first 1001 or 1002 from
                    // BuildServer, then 2000 here whatever the build outcome.
                    BuildServer(inPar);
                    ServiceResponse.SendResult(TYPE, COMMAND, POSMODEL, inPar.CustomParam, "2000", "Init executed");

                    break;
                case "StopSocketServer":
                    EquonixSocket_StopServer();

                    ServiceResponse.SendResult(TYPE, COMMAND, POSMODEL, inPar.CustomParam, "2000", "Stop Socket Server command executed");
                    break;
                case "GetConfig":
                    // The file name must equal "config.xml" exactly, including case. Any other
                    // name gets 5001, and nothing is read or written.
                    if (FILENAME == "config.xml")
                    {
                        Moneris_Client.Moneris_GetServiceConfig(inPar);
                    }
                    else
                    {
                        WinLog.WriteWarning("File " + inPar.FileName + " is not supported now");
                        ServiceResponse.SendResult(TYPE, COMMAND, POSMODEL, inPar.CustomParam, "5001", "File " + inPar.FileName + " is not supported now");
                    }
                    break;
                case "SetConfig":
                    if (FILENAME == "config.xml")
                    {
                        Moneris_Client.Moneris_SetServiceConfig(inPar);
                    }
                    else
                    {
                        WinLog.WriteWarning("File " + inPar.FileName + " is not supported now");
                        ServiceResponse.SendResult(TYPE, COMMAND, POSMODEL, inPar.CustomParam, "5001", "File " + inPar.FileName + " is not supported now");
                    }
                    break;

                default:

                    ServiceResponse.SendResult(TYPE, COMMAND, POSMODEL, inPar.CustomParam, "-0001", "Unrecognized Admin Command!");
                    break;
            }
        }


        public static void EquonixSocket_StopServer()
        {
            SocketServer.StopServer();

        }


        public static void EquonixSocket_SendTrans(inJson inPar)
        {
            // The gate stays closed from a send until EquinoxSocket_Server sees a reply, a read
            // error or a dropped link. The checks run in order (gate, then header, then body), and
            // each failure is answered with 2002 without sending anything.
            if (EquinoxSocket_Server.AcceptNewTrans == false)
            {
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel,
                    inPar.CustomParam, "2002", "Cannot start new transaction before last one complete!");
                return;
            }

            //obtian message from client
            if (inPar.EquinoxSocket_Header == null)
            {
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, 
                    inPar.CustomParam, "2002", "Header is a must!");
                return;
            }
            if (inPar.EquinoxSocket_body == null)
            {
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel,
                    inPar.CustomParam, "2002", "data is a must!");
                return;
            }

            // The terminal receives an object with "header" and "data" keys, sent as the text from
            // JObject.ToString, which is indented by default.
            JObject message = new JObject();
            message["header"] = inPar.EquinoxSocket_Header;
            message["data"] = inPar.EquinoxSocket_body;

            // The gate closes before the send, so a reply that comes at once opens it again.
            INPAR = inPar;
            EquinoxSocket_Server.AcceptNewTrans = false;
            if (!SocketServer.SendMsg2Client(message.ToString(), inPar))
            {
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel,
                    inPar.CustomParam, "2002", "No Socket Connection, sending data fail!");
                // A failed send reopens the gate; otherwise every later request would be refused
                // with 2002.
                EquinoxSocket_Server.AcceptNewTrans = true;
                return;
            }
        }
       

    }
}

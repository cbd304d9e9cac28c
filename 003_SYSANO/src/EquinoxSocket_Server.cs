/*
 * Runs the socket server side of the terminal link on top of Common_SocketServer. SendMsg2Client
 * records the POS request in the static inPar and then sends. ReceiveMessage runs a blocking read
 * loop on the terminal socket and passes ordinary reads to ParseMessage, which requires JSON with
 * a header object and answers the recorded request with 2000 plus the terminal's header and data.
 * The static AcceptNewTrans gate, closed by EquinoxSocket_Client before each send, is reopened on
 * read errors, a dropped link, the illegal-request byte, parse failures and a successful reply,
 * but not on the acknowledgement byte.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SYSANO
{

    class EquinoxSocket_Server : Common_SocketServer
    {
        public  bool SendMsg2Client(String message,inJson inpara)
        {
            // inPar is static, so a reply is reported against whichever request was sent last,
            // across all instances.
            inPar = inpara;
            return (this.SendMessage(message));
        }

        WindowsEventLog WinLog = new WindowsEventLog();

        /// <summary>
        /// Loops until reciveblock turns false or a read fails. Each pass reads at most 10240 bytes
        /// into a fresh buffer, and each Receive result is parsed on its own, because reads are
        /// never joined.
        /// </summary>
        public override void ReceiveMessage(object clientSocket)
        {
            int num = 0;
            byte[] result = new byte[1024];
            Socket rem_socket = (Socket)clientSocket;
            while (reciveblock)
            {
                if (rem_socket != null && rem_socket.Connected)
                {
                    WinLog.WriteInfo("client is not null");
                    result = new byte[10240];
                    // The timeout is set before each read. A read that waits longer throws
                    // SocketException, which the catch handles like any other error: the gate
                    // opens, the socket is released and the loop ends.
                    rem_socket.ReceiveTimeout = ReceiveTimeout;
                    try
                    {
                        num = rem_socket.Receive(result);
                        // 0 bytes: the terminal closed the link, which is released as on an error.
                        if (num == 0) throw new SocketException((int)SocketError.Shutdown);
                    }
                    catch (Exception e)
                    {
                        WinLog.WriteErrorLog("Socket receving data get exception: " + e.Message + ", Service begin to release resources");
                        AcceptNewTrans = true;
                        ReleaseSocket(rem_socket);
                        break;
                    }

                    WinLog.WriteInfo("Socket Server get info: " + System.Text.Encoding.Default.GetString(Common_SocketServer.result));

                    // A single 0x15 byte is answered with 2002 and reopens the gate, and the loop
                    // keeps reading. When no request has been recorded, the result goes out with
                    // null routing fields.
                    if ((num == 1) && (result[0] == 0x15))
                    {
                        AcceptNewTrans = true;
                        if (inPar != null)
                        {
                            ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel,
                                inPar.CustomParam, "2002", "Illegal request message!");

                        }
                        else {
                            ServiceResponse.SendResult(null, null, null,
                                null, "2002", "Illegal request message!");

                        }
                        
                        continue;
                    }

                    // A single 0x06 byte is logged and skipped, and the gate stays closed until a
                    // full message arrives.
                    if ((num == 1) && (result[0] == 0x06))
                    {//send an ACK
                        WinLog.WriteInfo("Get ACK from terminal, do not process");
                        continue;
                    }

                    // num is always positive here, because a zero-byte read has already thrown.
                    if (num > 0)
                    {
                        WinLog.WriteInfo("Socket Server get " + num + " bytes");
                        String hexStr = null;
                        try
                        {
                            // The hex form is used only for the log. If the conversion fails,
                            // hexStr stays null and parsing still goes ahead.
                            hexStr = ToHexString(result, num);
                        }
                        catch (Exception e)
                        {
                            WinLog.WriteErrorLog("converting byte to Hex string get exception: " + e.Message);
                        }
                        WinLog.WriteInfo("get message: " + hexStr);

                        ParseMessage(result, num);
                    }

                }
                else
                {
                    // A null or disconnected socket reopens the gate and clears reciveblock. Apart
                    // from a failed read, this is the only way out of the loop.
                    WinLog.WriteInfo("client is  null!!!!!!");
                    AcceptNewTrans = true;
                    reciveblock = false;
                }

            }
        }

        /// <summary>
        /// Writes two uppercase hex digits for each of the first len bytes. For example, {0x0A,
        /// 0xFF} with len 2 gives "0AFF". A len larger than the array throws
        /// IndexOutOfRangeException, and null bytes give an empty string.
        /// </summary>
        public static string ToHexString(byte[] bytes, int len)
        {
            string hexString = string.Empty;

            if (bytes != null)
            {
                StringBuilder strB = new StringBuilder();

                for (int i = 0; i < len; i++)
                {
                    strB.Append(bytes[i].ToString("X2"));
                }
                hexString = strB.ToString();
            }
            return hexString;
        }


        /// <summary>
        /// Each early return below logs the problem, reopens the gate and sends nothing to the POS
        /// side, so the caller gets no result for that read.
        /// </summary>
        public override void ParseMessage(byte[] result, int len)
        {
            WinLog.WriteInfo("begin parsing message from terminal");
            String message = null;
            try
            {
                // Decodes the whole buffer with the system's default code page, not only the first
                // len bytes.
                message = System.Text.Encoding.Default.GetString(result);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Socket Server convert byte[] to string get excetpion: " + e.Message);
                AcceptNewTrans = true;//do not have TID, however, if the terminal is not supported, should be blocked in MLP
                return;
            }

            WinLog.WriteInfo("message: " + message);

            JObject obj = null;
            try
            {
                obj = JObject.Parse(message);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("Convert String to JSON get exception: " + e.Message);
                AcceptNewTrans = true;
                return;
            }

            //parse Header
            if (obj["header"] == null) {
                WinLog.WriteErrorLog("Message does not have header");
                AcceptNewTrans = true;
                return;

            }
            JObject head = null;
            try
            {
                // The cast throws InvalidCastException when header holds a value that is not an
                // object, such as a string, and the catch turns that into an early return.
                head = (JObject)obj["header"];
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("convert header content to JObject get exception: " + e.Message);
                AcceptNewTrans = true;
                return;
            }
            String version = (String)head["version"];
            String indicator= (String)head["indicator"];
            String transaction = (String)head["transaction"];
            String response = (String)head["response"];
            JObject data = null;

            try
            {
                // A missing data key gives null without throwing, and the reply then carries a
                // null data value.
                data = (JObject)obj["data"];
            }
            catch(Exception e)
            {
                WinLog.WriteErrorLog("convert data content to JObject get exception: " + e.Message);
                AcceptNewTrans = true;
                return;
            }


            // The gate reopens only after both header and data have been read, just before the
            // result is sent.
            AcceptNewTrans = true;
           
            JObject outPara = new JObject();
            outPara["header"] = head;
            outPara["data"] = data;

            if (inPar != null)
            {
                ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel,
                    inPar.CustomParam, "2000", "Get resonse from terminal,please check parameters", outPara);

            }
            else
            {
                ServiceResponse.SendResult(null, null, null,
                    null, "2000", "Get resonse from terminal,please check parameters", outPara);

            }

        }
        /// <summary>
        /// Written only by SendMsg2Client and read when a reply or the illegal-request byte
        /// arrives.
        /// </summary>
        private static inJson inPar = null;
        /// <summary>
        /// Shared with EquinoxSocket_Client: true means a new transaction may be sent.
        /// </summary>
        public static Boolean AcceptNewTrans = true;
    }
}

/*
 * Wraps one blocking IPv4 TCP connection to a server and turns most failures into a negative code
 * or a null result instead of an exception. Calls must come in the order start, sendMsg,
 * receiveMsg, close, because only start creates the socket the others use. The server address and
 * port are static, so every instance shares them, and constructing with arguments changes them for
 * all instances. receiveMsg passes over single-byte acknowledgement and heartbeat replies before
 * it gathers the real response.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace SYSANO.Moneris
{
    /// <summary>
    /// Result codes for start, sendMsg and close; all are negative so that 0 can mean success.
    /// Inside this namespace the name refers to this enum rather than
    /// System.Net.Sockets.SocketError.
    /// </summary>
    enum SocketError
    {
        NOADDRESS = -1001,
        STARTERROR = -1002,
        SENDERROR = -1003,
        SHUTDOWNERR = -1004,
        CLOSEERR = -1005
    }
    public class SocketClient
    {
         //port for socket server
        public static int port;
            
        //IP address of the server
        public static string address;

        //client socket setup
        Socket clientSocket;

        // log service
        WindowsEventLog WinLog = new WindowsEventLog();

        /// <summary>
        /// Leaves the shared address and port unchanged, so start connects to whatever an earlier
        /// constructor or direct assignment set.
        /// </summary>
        public SocketClient()
        {
        }
        /// <summary>
        /// Writes the static fields, replacing the address and port for every existing instance as
        /// well.
        /// </summary>
        public SocketClient(string add, int p)
        {
            address = add;
            port = p;
        }
        /// <summary>
        /// connect to the server with port and address.
        /// </summary>
        /// <returns> 0: success; <0 : error </returns>
        public int start()
        {
            // The null test comes first, so Parse is never reached with null; both null and empty
            // return NOADDRESS without creating a socket.
            if (address == null || address == "" || address.Length == 0)
            {
                return (int)SocketError.NOADDRESS;
            }

            // Parse runs outside the try, so an address that is not a valid IP literal throws
            // FormatException to the caller instead of returning STARTERROR.
            IPAddress ipAddress = IPAddress.Parse(address);
            clientSocket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Each later Receive waits at most 30000 ms, that is 30 seconds, and then throws;
            // receiveMsg reports that as a null result.
            clientSocket.ReceiveTimeout = 30000;
            try
            {
                clientSocket.Connect(new IPEndPoint(ipAddress, port));
                WinLog.WriteInfo("socket start success");
                return 0;
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog("socket start fail " + e);
                return (int)SocketError.STARTERROR;
            }
        }
        /// <summary>
        /// sned data
        /// </summary>
        /// <param name="msg"></param>
        /// <returns>0: success error</returns>
        public int sendMsg(byte[] msg)
        {
            try
            {
                // Any exception here is caught and returns SENDERROR. That covers a null socket
                // before start, an unconnected socket after a failed start and a null msg.
                int sentSize = clientSocket.Send(msg);
                WinLog.WriteInfo("data sent " + sentSize);
                Utility.dumpData("request command", msg, msg.Length);
                return 0;
            }
            catch
            {
                WinLog.WriteErrorLog(" send error");
                return (int)SocketError.SENDERROR;
            }

        }

        /// <summary>
        /// receive the response from socket server. 
        /// The socket is read 1024 bytes at a time; the rest of a longer response, or of one sent in
        /// several segments, is appended while more arrives within 100 ms.
        /// </summary>
        /// <returns>response message</returns>
        public byte[] receiveMsg()
        {
            byte[] temp = new byte[1024];
            byte[] received =null; ;
            int rev = 0;
            WinLog.WriteInfo("SocketClient start receive");
            try
            {
                do
                {
                    try
                    {
                        // A failure here, such as the 30-second timeout, returns null at once,
                        // even if single-byte replies were read earlier.
                        rev = clientSocket.Receive(temp);
                    }
                    catch (Exception e)
                    {
                        WinLog.WriteInfo("port" + port + "IP" + address + " receive error");
                                       
                        WinLog.WriteInfo(e.ToString());
                        return null;
                    }
                    
                    // A new array is allocated on each pass, so an ACK or heartbeat read before the
                    // response is dropped.
                    received = new byte[rev];
                    WinLog.WriteInfo("buffer is cleared");
                    Buffer.BlockCopy(temp, 0, received, 0, rev);
                    // A read of 0 bytes means the peer closed the connection; breaking here
                    // returns an empty array, not null, because received was just allocated with
                    // length 0.
                    if (rev == 0)
                    {
                        break;
                    }
                    // Only one-byte reads are checked as control bytes. ACK and heartbeat keep the
                    // loop reading, while NAK or any other single byte ends it, and that byte is
                    // returned as the response.
                    if (rev == 1)
                    {
                        if(received[0]==0x06)
                        {
                            WinLog.WriteInfo("get ACK");

                        }else if(received[0] == 0x15)
                        {
                            WinLog.WriteInfo("get NAK");

                            break;
                        }else if(received[0] == 0x11)
                        {
                            WinLog.WriteInfo("get Heart beat");

                        }
                        else
                        {
                            WinLog.WriteInfo("get unknow");

                            break;

                        }
                    }
                }
                while (rev <= 1);
                int more;
                // Runs only when the first read had two or more bytes. For example, a 1500-byte
                // response read as 1024 and then 476 bytes grows received from 1024 to 1500. Poll
                // also reports readable when the peer has closed, and the Receive that follows
                // returns 0, which ends the loop.
                while (rev > 1 && clientSocket.Poll(100000, SelectMode.SelectRead) && (more = clientSocket.Receive(temp)) > 0)
                {
                    int length = received.Length;
                    Array.Resize(ref received, length + more);
                    Buffer.BlockCopy(temp, 0, received, length, more);
                }
                if(received!=null&& received.Length>0)
                {
                    Utility.dumpData("SocketClient received data", received, received.Length);

                }
                return received;
            }
            catch (Exception e)
            {
                // Reached when Poll or Receive throws in the gathering loop; the bytes already
                // collected are dropped and null is returned.
                WinLog.WriteErrorLog("receive Error Caught exception: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// close client socket
        /// </summary>
        /// <returns> 0 success, <0 error</returns>
        public int close ()
        {
            try
            {
                // If Shutdown throws, for instance on a socket that was never created or never
                // connected, Close is not attempted and SHUTDOWNERR is returned.
                clientSocket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog(" shutdown " + e);
                return (int)SocketError.SHUTDOWNERR;
            }

            try
            {
                clientSocket.Close();
            }
            catch (Exception e)
            {
                WinLog.WriteErrorLog(" close" + e);
                return (int)SocketError.CLOSEERR;
            }
            return 0;
        }
    }
}

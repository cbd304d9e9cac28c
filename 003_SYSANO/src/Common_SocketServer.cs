using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SYSANO
{
    /// <summary>
    /// TCP listener that a terminal connects to. The listener, the terminal's socket and the
    /// receive flag are static, so the instance that opens the connection and the one that sends
    /// or stops share them; one terminal is served at a time, a new connection replacing the old.
    /// </summary>
    abstract class Common_SocketServer
    {
        private static Socket listener;
        private static Socket terminal;
        protected static bool reciveblock;
        protected static int ReceiveTimeout;
        public static byte[] result = new byte[10240];
        private WindowsEventLog Log = new WindowsEventLog();

        /// <summary>
        /// Listens on ip:port (any address when ip isn't one) and returns; each terminal that
        /// connects is read by ReceiveMessage on a thread of its own.
        /// </summary>
        public bool setConnection(string ip, int port, int recvTimeoutMs)
        {
            StopServer();
            IPAddress address;
            if (!IPAddress.TryParse(ip, out address))
            {
                address = IPAddress.Any;
            }
            try
            {
                Socket listening = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                listening.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listening.Bind(new IPEndPoint(address, port));
                listening.Listen(1);
                listener = listening;
                ReceiveTimeout = recvTimeoutMs;
                new Thread(() => Accept(listening)) { IsBackground = true }.Start();
                return true;
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("Socket server listening on " + ip + ":" + port + " get exception: " + e.Message);
                return false;
            }
        }

        private void Accept(Socket listening)
        {
            try
            {
                while (true)
                {
                    Socket connected = listening.Accept();
                    Log.WriteInfo("Terminal connected from " + connected.RemoteEndPoint);
                    terminal = connected;
                    reciveblock = true;
                    new Thread(ReceiveMessage) { IsBackground = true }.Start(connected);
                }
            }
            catch (Exception e)
            {
                Log.WriteInfo("Socket server stops accepting: " + e.Message);
            }
        }

        /// <summary>
        /// False when no terminal is connected or the send fails.
        /// </summary>
        public bool SendMessage(string message)
        {
            Socket connected = terminal;
            if (connected == null || !connected.Connected)
            {
                return false;
            }
            try
            {
                connected.Send(System.Text.Encoding.Default.GetBytes(message));
                return true;
            }
            catch (Exception e)
            {
                Log.WriteErrorLog("Socket server sending data get exception: " + e.Message);
                return false;
            }
        }

        public void StopServer()
        {
            reciveblock = false;
            if (terminal != null)
            {
                ReleaseSocket(terminal);
            }
            if (listener != null)
            {
                listener.Close();
                listener = null;
            }
        }

        protected void ReleaseSocket(Socket socket)
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            socket.Close();
            if (terminal == socket)
            {
                terminal = null;
            }
        }

        public abstract void ReceiveMessage(object clientSocket);

        public abstract void ParseMessage(byte[] result, int len);
    }
}

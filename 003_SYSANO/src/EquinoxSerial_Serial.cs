/*
 * Drives a serial-port link to a terminal: SetSerialParameters reads the EquinoxSerial settings
 * from the CTIS config file, falls back to defaults where needed, and applies them to the shared
 * comport. connect must run first; it opens that port, clears it, and starts a receive thread
 * running GetTLVPakcageWithLen. That thread reads STX-framed packages, answers each with ACK or
 * NACK, and either answers a comm-test request itself or hands the parsed request on.
 * doEquinoxScan probes the listed COM ports with a fixed frame on temporary ports and writes the
 * first one that answers NACK back into the config, so the next connect uses it. The KeepReceving
 * and ThreadStoped flags are the only handshake between StartReceive, StopReceive and the receive
 * thread.
 */
using System;
using System.Linq;
using System.IO.Ports;

namespace SYSANO
{
    class EquinoxSerial_Serial
    {

        /// <summary>
        /// Shared event-log writer; every method in this class logs through this one instance,
        /// including the receive thread.
        /// </summary>
        public static WindowsEventLog WinLog = new WindowsEventLog();

        /// <summary>
        /// Defaults for the port settings. SetSerialParameters overwrites each one and resets it to
        /// this value when the config node is missing, empty or, for numbers, not parseable.
        /// UpdateSerialParameters writes the current values back to the config, so a fallback value
        /// is saved as if it had been configured.
        /// </summary>
        private static int Baudrate = 9600;
        /// <summary>
        /// Kept as text and matched case-insensitively against none, even, odd, mark and space; any
        /// other text gives Parity.None.
        /// </summary>
        private static string Parity = "none";
        /// <summary>
        /// Numeric code, not a SerialPort enum value; the switches in SetSerialParameters and
        /// findPorts_Equinox map it to StopBits.
        /// </summary>
        private static int Stopbits = 1;
        private static int Databits = 8;
        /// <summary>
        /// Milliseconds. They are set on comport and on each probe port, and they decide how long
        /// every single ReadByte or Write may block before a TimeoutException.
        /// </summary>
        private static int WriteTimeout = 500;
        private static int ReadTimeout = 500;
        private static string Port = "COM1";
        /// <summary>
        /// Overwritten by SetSerialParameters with the lower-cased config text, or with "base64"
        /// when the node is missing or empty.
        /// </summary>
        public static String SignatureCaptureData = "bsae64";

        /// <summary>
        /// The receive loop keeps running only while this is true. StartReceive sets it and
        /// StopReceive clears it.
        /// </summary>
        private static bool KeepReceving = false;
        /// <summary>
        /// True while no receive loop is running. The loop sets it to true as its last step, and
        /// StopReceive polls for that.
        /// </summary>
        private static bool ThreadStoped = true;
        /// <summary>
        /// The one port shared by connect, SendData and the receive thread. findPorts_Equinox opens
        /// its own SerialPort instead, so probing never changes this object's settings.
        /// </summary>
        private static SerialPort comport = new SerialPort();
        /// <summary>
        /// Filled by doEquinoxScan from SerialPort.GetPortNames; CheckPorts and findPorts_Equinox
        /// index into it, so it must be set before either runs.
        /// </summary>
        public static string[] g_ports;
        /// <summary>
        /// Used only by GetDataOneByOne: true from an STX byte until the byte that follows ETX has
        /// been stored.
        /// </summary>
        private static Boolean GettingPakcage = false;


        /// <summary>
        /// Framing bytes. STX starts a package, and ACK and NACK are single-byte replies sent and
        /// received outside a package. ETX ends the package body in GetDataOneByOne.
        /// </summary>
        private const byte Serial_STX                                   = 0x02;
        private const byte Serial_ETX                                   = 0x03;
        private const byte Serial_ACK                                   = 0x06;
        private const byte Serial_NACK                                  = 0x15;

        /// <summary>
        /// Loads each setting with GetConfig_EquinoxSerial, then copies all of them onto comport.
        /// SerialPort throws when PortName is changed on an open port, or when BaudRate or DataBits
        /// are out of range. So this should run while comport is closed and with sane values: a
        /// configured Databits of 9 parses here but throws at the assignment to comport.DataBits.
        /// </summary>
        public static void SetSerialParameters()
        {
            string ret = "ERR";
            /*********************************/
            /*      Read Baudrate
            /*********************************/
            ret = GetConfig_EquinoxSerial("Baudrate");
            // GetConfig_EquinoxSerial returns "ERR" when the config file cannot be loaded and ""
            // when the node is absent or has no text. Both cases take this fallback path; the same
            // test repeats for every setting below.
            if (ret.Equals("ERR") || ret.Equals(""))
            {
                WinLog.WriteWarning("Equinox Serial cannot get parameter Baudrate");
                Baudrate = 9600;
            }
            else
            {
                try
                {
                    // Int32.Parse throws on text such as "9600bps", which the catch below turns
                    // into the default. A zero or negative value parses fine and is rejected only
                    // later by comport.BaudRate.
                    Baudrate = Int32.Parse(ret);
                }
                catch (Exception ex)
                {
                    WinLog.WriteWarning("Baudrate content in config.xml cannot convert to Int, use 9600 as default");
                    Baudrate = 9600;
                }
            }
            /*********************************/
            /*      Read Parity
            /*********************************/
            ret = "ERR";
            ret = GetConfig_EquinoxSerial("Parity");
            if (ret.Equals("ERR") || ret.Equals(""))
            {
                WinLog.WriteWarning("Equinox Serial cannot get parameter Parity");
                Parity = "none";
            }
            else
            {
                // Stored verbatim, so "Even" is accepted; case is folded only in the switch
                // further down.
                Parity = ret;
            }
            /*********************************/
            /*      Read Stopbits
            /*********************************/
            ret = "ERR";
            ret = GetConfig_EquinoxSerial("Stopbits");
            if (ret.Equals("ERR") || ret.Equals(""))
            {
                WinLog.WriteWarning("Equinox Serial cannot get parameter Stopbits");
                Stopbits = 1;
            }
            else
            {
                try
                {
                    Stopbits = Int32.Parse(ret);
                }
                catch (Exception ex)
                {
                    WinLog.WriteWarning("Stopbits content in config.xml cannot convert to Int, use 1 as default");
                    Stopbits = 1;
                }
            }
            /*********************************/
            /*      Read Databits
            /*********************************/
            ret = "ERR";
            ret = GetConfig_EquinoxSerial("Databits");
            if (ret.Equals("ERR") || ret.Equals(""))
            {
                WinLog.WriteWarning("Equinox Serial cannot get parameter Databits");
                Databits = 8;
            }
            else
            {
                try
                {
                    Databits = Int32.Parse(ret);
                }
                catch (Exception ex)
                {
                    WinLog.WriteWarning("Databits content in config.xml cannot convert to Int, use 1 as default");
                    Databits = 8;
                }
            }
            /*********************************/
            /*      Read COM Port
            /*********************************/
            ret = "ERR";
            ret = GetConfig_EquinoxSerial("COMPort");
            if (ret.Equals("ERR") || ret.Equals(""))
            {
                WinLog.WriteWarning("Equinox Serial cannot get parameter COMPort");
                Port = "COM1";
            }
            else
            {
                // Used as the port name exactly as written, for example "COM3"; it is not checked
                // against the ports that exist.
                Port = ret;
            }
            /*********************************/
            /*      Read ReadTimeout
            /*********************************/
            ret = "ERR";
            ret = GetConfig_EquinoxSerial("ReadTimeout");
            if (ret.Equals("ERR") || ret.Equals(""))
            {
                WinLog.WriteWarning("Equinox Serial cannot get parameter ReadTimeout");
                ReadTimeout = 500;
            }
            else
            {
                try
                {
                    // A value such as 2000 lets every ReadByte on comport block for up to two
                    // seconds. That also delays how quickly the receive loop notices a
                    // StopReceive.
                    ReadTimeout = Int32.Parse(ret);
                }
                catch (Exception ex)
                {
                    WinLog.WriteWarning("ReadTimeout content in config.xml cannot convert to Int, use 500 as default");
                    ReadTimeout = 500;
                }
            }

            /*********************************/
            /*      Read WriteTimeout
            /*********************************/
            ret = "ERR";
            ret = GetConfig_EquinoxSerial("WriteTimeout");
            if (ret.Equals("ERR") || ret.Equals(""))
            {
                WinLog.WriteWarning("Equinox Serial cannot get parameter WriteTimeout");
                WriteTimeout = 500;
            }
            else
            {
                try
                {
                    WriteTimeout = Int32.Parse(ret);
                }
                catch (Exception ex)
                {
                    WinLog.WriteWarning("WriteTimeout content in config.xml cannot convert to Int, use 500 as default");
                    WriteTimeout = 500;
                }
            }


            /*********************************/
            /*      Read SignatureCaptureData
            /*********************************/
            ret = "ERR";
            ret = GetConfig_EquinoxSerial("SignatureCaptureData");
            if (ret.Equals("ERR") || ret.Equals(""))
            {
                WinLog.WriteWarning("Equinox Serial cannot get parameter SignatureCaptureData");
                SignatureCaptureData = "base64";
            }
            else
            {
                // Lower-cased, so a config value of "BASE64" is kept as "base64".
                SignatureCaptureData = ret.ToLower();
            }

          

            // Setting these on a closed port only stores them; they take effect when connect calls
            // Open.
            comport.PortName = Port;
            comport.BaudRate = Baudrate;
            comport.DataBits = Databits;
            // Config value 3 means one and a half stop bits, not three. 0 and any unlisted number
            // select StopBits.One.
            switch (Stopbits)
            {
                case 0:
                    comport.StopBits = StopBits.One;
                    break;
                case 1:
                    comport.StopBits = StopBits.One;
                    break;
                case 2:
                    comport.StopBits = StopBits.Two;
                    break;
                case 3:
                    comport.StopBits = StopBits.OnePointFive;
                    break;
                default:
                    comport.StopBits = StopBits.One;
                    break;

            }
            // Unrecognised text such as "n" silently selects Parity.None, with no warning logged.
            switch (Parity.ToLower())
            {
                case "none":
                    comport.Parity = System.IO.Ports.Parity.None;
                    break;
                case "even":
                    comport.Parity = System.IO.Ports.Parity.Even;
                    break;
                case "odd":
                    comport.Parity = System.IO.Ports.Parity.Odd;
                    break;
                case "mark":
                    comport.Parity = System.IO.Ports.Parity.Mark;
                    break;
                case "space":
                    comport.Parity = System.IO.Ports.Parity.Space;
                    break;
                default :
                    comport.Parity = System.IO.Ports.Parity.None;
                    break;
            }
            // These timeouts turn blocking reads and writes on comport into TimeoutExceptions. The
            // receive loop depends on this to wake up and re-check KeepReceving.
            comport.ReadTimeout = ReadTimeout;
            comport.WriteTimeout = WriteTimeout;
        }

        /// <summary>
        /// Stops the receive thread before closing, so the thread is not inside ReadByte when the
        /// port goes away. If StopReceive returns false, the port is left open and false is
        /// returned. Any exception from Close also gives false.
        /// </summary>
        public static bool disconnect()
        {
            try
            {
                if (StopReceive())
                {
                    comport.Close();
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Rereads the config on every call, so a port found by doEquinoxScan and saved by
        /// UpdateSerialParameters is picked up here. An open failure is logged by exception type
        /// and returns false without starting the receive thread.
        /// </summary>
        public static bool connect()
        {

            
            SetSerialParameters();
            

            try
            {
                comport.Open();
            }
            catch (Exception ex)
            {
                // SerialPort.Open throws UnauthorizedAccessException when the port is already
                // open, in this process or another one. It throws IOException for a port that does
                // not exist or cannot be set to the requested state.
                if (ex is UnauthorizedAccessException)
                {
                    WinLog.WriteErrorLog("Scanning " + comport.PortName + " - Opening Port get Access Denied exception: " + ex.Message);
                }
                else if (ex is System.IO.IOException)
                {
                    WinLog.WriteErrorLog("Scanning " + comport.PortName + " - Opening Port get Port not exist exception: " + ex.Message);
                }
                else
                {
                    WinLog.WriteErrorLog("Scanning " + comport.PortName + " - Opening Port get exception: " + ex.Message);
                }
                return false;
            }

            // Drops bytes left over from before the open, so the receive thread does not start
            // framing in the middle of an old package.
            ClearCOMBuffer();
            // If the thread cannot be started, connect returns false but comport stays open.
            if (!StartReceive())
            {
                return false;
            }
            

            return true;
        }
        /// <summary>
        /// Both discard calls need an open port; SerialPort throws InvalidOperationException on a
        /// closed one.
        /// </summary>
        private static void ClearCOMBuffer()
        {
            comport.DiscardInBuffer();
            comport.DiscardOutBuffer();
        }

        /// <summary>
        /// Writes the whole array on comport and returns false only on a write timeout; other
        /// exceptions, such as a closed port, reach the caller. Both the receive thread and outside
        /// callers use it, so writes can come from two threads. On success the bytes are logged as
        /// a hex dump.
        /// </summary>
        public static bool SendData(Byte[] data)
        {
             
            try
            {
                comport.Write(data, 0, data.Length);

            }
            catch (TimeoutException ex)
            {
                WinLog.WriteErrorLog("Scanning " + comport.PortName + " - write data first try timeout: " + ex.Message);
                return false;
            }

            WinLog.WriteInfo("write data to comport:");
            Utility.dumpData(data, data.Length);

            return true;

           
        }
        /// <summary>
        /// The thread most recently created by StartReceive; StopReceive aborts it once the loop
        /// has signalled that it has ended.
        /// </summary>
        static System.Threading.Thread receiveThread;
        /// <summary>
        /// Ending the loop is a handshake: clear KeepReceving, then poll every 500 ms until the
        /// loop sets ThreadStoped on its way out. The wait has no upper bound. A loop in the middle
        /// of a package can still spend one ReadTimeout per missing byte before it re-checks the
        /// flag.
        /// </summary>
        public static bool StopReceive()
        {
            // With no loop running, this returns true without touching either flag.
            if (ThreadStoped) return true;

            // Setting false here lets the poll below wait for the loop itself to set it back to
            // true.
            ThreadStoped = false;
            KeepReceving = false;
            int i = 1;
            while (!ThreadStoped)
            {
                WinLog.WriteInfo("Wait for data receiving thread stop, time: " + i);
                System.Threading.Thread.Sleep(500);
                i++;
            }
            // By this point the loop has already exited; any exception from Abort still makes the
            // result false, and disconnect then keeps the port open.
            try
            {
                receiveThread.Abort();
            }
            catch (Exception ex)
            {
                WinLog.WriteWarning("Abort receive thread failed");
                return false;
            }
            return true;
        }

        /// <summary>
        /// True from StartReceive until the loop exits, including while StopReceive is waiting.
        /// </summary>
        public static Boolean IsCOMReading()
        {
            return !ThreadStoped;
        }

        public static Boolean IsCOMOpened()
        {
            return comport.IsOpen;
        }

        /// <summary>
        /// Reloads the settings, lists the ports and probes them from last to first, stopping at
        /// the first that returns 0. For example, with {"COM1","COM3"}, COM3 is probed first and,
        /// if it answers NACK, COM1 is never opened. comport itself is not changed; the found port
        /// reaches it only through the config on the next connect.
        /// </summary>
        public static Boolean doEquinoxScan()
        {
            SetSerialParameters();
            WinLog.WriteWarning("doEquinoxScan finish call SetSerialParameters");
            g_ports = null;     
            g_ports = SerialPort.GetPortNames();

            // CheckPorts returns -1 when GetPortNames found no ports, and the scan then fails
            // without opening anything.
            int ret = CheckPorts();
            if (ret!=0)
            {
                WinLog.WriteErrorLog("CheckPorts function get return value " + ret + ", Scan Port fail!");
                return false;
            }
            
            try
            {
                int num = g_ports.Length;
                while (num > 0)
                {
                    num--;
                    // A port that cannot be opened (-2), stays silent (-1) or answers with
                    // anything other than NACK (-3) simply moves the scan on to the next lower
                    // index.
                    ret = findPorts_Equinox(num);

                    if (ret == 0)
                    {
                        // Saves the found port together with all current settings. An exception
                        // while saving is caught below, and the scan then reports false even
                        // though a port answered.
                        UpdateSerialParameters(g_ports[num]);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                WinLog.WriteErrorLog("Catch Exception when processing COM port list: " + ex.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Adds or rewrites the EquinoxSerial node under the CTIS root. If the file fails to load,
        /// the document stays empty, no root is found, and the exception that follows reaches
        /// doEquinoxScan's catch.
        /// </summary>
        private static void UpdateSerialParameters(string port)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();

            Boolean isSubnodeExist = false;

            try
            {
                xmlDoc.Load(CTISFunctions.ConfigFile);
            }
            catch (Exception ex)
            {
                WinLog.WriteWarning("open file error " + ex.Message);
            }


            System.Xml.XmlNode root = xmlDoc.SelectSingleNode("CTIS"); //get root  
            // Only direct children of CTIS are checked; several EquinoxSerial nodes count the same
            // as one.
            foreach (System.Xml.XmlNode row in root.ChildNodes) // Traverse all children of the root node
            {

                if (row.Name == ("EquinoxSerial"))
                {
                    isSubnodeExist = true;
                }
            }
            if (!isSubnodeExist)
            {

                // New node: all eight settings are built in memory and saved with a single write.
                System.Xml.XmlElement xmlSerialEle = xmlDoc.CreateElement("EquinoxSerial");

                System.Xml.XmlElement xmlCOMport = xmlDoc.CreateElement("COMPort");
                xmlCOMport.InnerText = port;
                xmlSerialEle.AppendChild(xmlCOMport);

                System.Xml.XmlElement xmlParity = xmlDoc.CreateElement("Parity");
                xmlParity.InnerText = EquinoxSerial_Serial.Parity;
                xmlSerialEle.AppendChild(xmlParity);

                System.Xml.XmlElement xmlStopbits = xmlDoc.CreateElement("Stopbits");
                xmlStopbits.InnerText = EquinoxSerial_Serial.Stopbits.ToString();
                xmlSerialEle.AppendChild(xmlStopbits);

                System.Xml.XmlElement xmlDatabits = xmlDoc.CreateElement("Databits");
                xmlDatabits.InnerText = EquinoxSerial_Serial.Databits.ToString();
                xmlSerialEle.AppendChild(xmlDatabits);

                System.Xml.XmlElement xmlBaudrate = xmlDoc.CreateElement("Baudrate");
                xmlBaudrate.InnerText = EquinoxSerial_Serial.Baudrate.ToString();
                xmlSerialEle.AppendChild(xmlBaudrate);

                System.Xml.XmlElement xmlReadTimeout = xmlDoc.CreateElement("ReadTimeout");
                xmlReadTimeout.InnerText = EquinoxSerial_Serial.ReadTimeout.ToString();
                xmlSerialEle.AppendChild(xmlReadTimeout);

                System.Xml.XmlElement xmlWriteTimeout = xmlDoc.CreateElement("WriteTimeout");
                xmlWriteTimeout.InnerText = EquinoxSerial_Serial.WriteTimeout.ToString();
                xmlSerialEle.AppendChild(xmlWriteTimeout);

                System.Xml.XmlElement xmlSignatureCaptureDataEle = xmlDoc.CreateElement("SignatureCaptureData");
                xmlSignatureCaptureDataEle.InnerText = EquinoxSerial_Serial.SignatureCaptureData;
                xmlSerialEle.AppendChild(xmlSignatureCaptureDataEle);


                //append to sub root node
                root.AppendChild(xmlSerialEle);
                xmlDoc.Save(CTISFunctions.ConfigFile);
            }
            else
            {
                // Existing node: each key goes through EquinoxSerial_UpdateConfigFile, which
                // reloads and saves the file on its own, so this means eight load-and-save cycles.
                // A key missing from the node is appended.
                EquinoxSerial_UpdateConfigFile("COMPort",port);
                EquinoxSerial_UpdateConfigFile("Parity", EquinoxSerial_Serial.Parity);
                EquinoxSerial_UpdateConfigFile("Stopbits",  EquinoxSerial_Serial.Stopbits.ToString());
                EquinoxSerial_UpdateConfigFile("Databits", EquinoxSerial_Serial.Databits.ToString());
                EquinoxSerial_UpdateConfigFile("Baudrate", EquinoxSerial_Serial.Baudrate.ToString());
                EquinoxSerial_UpdateConfigFile("ReadTimeout", EquinoxSerial_Serial.ReadTimeout.ToString());
                EquinoxSerial_UpdateConfigFile("WriteTimeout", EquinoxSerial_Serial.WriteTimeout.ToString());
                EquinoxSerial_UpdateConfigFile("SignatureCaptureData", EquinoxSerial_Serial.SignatureCaptureData);
            }

           
        }

        /// <summary>
        /// Sets the text of every child named key, compared case-sensitively, under every
        /// EquinoxSerial node, saving after each match. If nothing matched, it appends a new
        /// element to each EquinoxSerial node. With no EquinoxSerial node at all, only the warning
        /// is written. Example: key "Parity" absent gives &lt;Parity&gt;none&lt;/Parity&gt; added
        /// under the node.
        /// </summary>
        public static void EquinoxSerial_UpdateConfigFile(string key, string value)
        {

            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();

            Boolean hasUpdate = false;

            try
            {
                xmlDoc.Load(CTISFunctions.ConfigFile);
            }
            catch (Exception ex)
            {
                WinLog.WriteWarning("open file error " + ex.Message);
            }


            System.Xml.XmlNode root = xmlDoc.SelectSingleNode("CTIS"); //get root  
            // Kept in a variable for the second pass below; adding an element inside a child node
            // does not change the list of root children.
            System.Xml.XmlNodeList sub_root_list = root.ChildNodes;
            foreach (System.Xml.XmlNode row in sub_root_list) // Traverse all children of the root node
            {

                if (row.Name == ("EquinoxSerial"))
                {
                    foreach (System.Xml.XmlNode single_node in row.ChildNodes)
                    {
                        if (single_node.Name.Equals(key))
                        {
                            single_node.InnerText = value;
                            xmlDoc.Save(CTISFunctions.ConfigFile);
                            hasUpdate = true;
                        }
                    }
                }
            }
            if (!hasUpdate)
            {
                WinLog.WriteWarning("Cannot find node " + key);

                foreach (System.Xml.XmlNode row in sub_root_list) // Traverse all children of the root node
                {

                    if (row.Name == ("EquinoxSerial"))
                    {
                        System.Xml.XmlNodeList subsubroot = row.ChildNodes;
                        System.Xml.XmlElement newNode = xmlDoc.CreateElement(key);
                        newNode.InnerText = value;

                        //append to sub root node
                        row.AppendChild(newNode);
                        xmlDoc.Save(CTISFunctions.ConfigFile);
                    }
                }
            }
        }

        /// <summary>
        /// Probes the port at g_ports[i] on a temporary SerialPort using the current static
        /// settings, and returns 0 (reply starts with NACK), -1 (write timeout, or no reply after
        /// one resend), -2 (open failed) or -3 (any other first byte). When comport already holds
        /// the same port open, Open fails and the result is -2.
        /// </summary>
        public static int findPorts_Equinox(int i)
        {

            SerialPort serialPort = new SerialPort();
            serialPort.BaudRate = EquinoxSerial_Serial.Baudrate;
            serialPort.PortName = g_ports[i];
            // Same parity and stop-bit mappings as SetSerialParameters; the two copies have to be
            // changed together.
            switch (Parity.ToLower())
            {
                case "none":
                    serialPort.Parity = System.IO.Ports.Parity.None;
                    break;
                case "even":
                    serialPort.Parity = System.IO.Ports.Parity.Even;
                    break;
                case "odd":
                    serialPort.Parity = System.IO.Ports.Parity.Odd;
                    break;
                case "mark":
                    serialPort.Parity = System.IO.Ports.Parity.Mark;
                    break;
                case "space":
                    serialPort.Parity = System.IO.Ports.Parity.Space;
                    break;
                default:
                    serialPort.Parity = System.IO.Ports.Parity.None;
                    break;
            }
            serialPort.DataBits = EquinoxSerial_Serial.Databits;
            switch (EquinoxSerial_Serial.Stopbits)
            {
                case 0:
                    serialPort.StopBits = StopBits.One;
                    break;
                case 1:
                    serialPort.StopBits = StopBits.One;
                    break;
                case 2:
                    serialPort.StopBits = StopBits.Two;
                    break;
                case 3:
                    serialPort.StopBits = StopBits.OnePointFive;
                    break;
                default:
                    serialPort.StopBits = StopBits.One;
                    break;

            }


            // Fixed 32-byte probe frame, written unchanged to every candidate port; none of it is
            // derived from the settings.
            byte[] value = {(byte)'\x02', (byte)'\x00', (byte)'\'', (byte)'\x36', (byte)'\x30', (byte)'\x30', (byte)'\x30', (byte)'\x30', (byte)'\x30',
                (byte)'\x30', (byte)'\x30', (byte)'\x30', (byte)'\x30', (byte)'\x31', (byte)'\x30', (byte)'\x32', (byte)'\x30', (byte)'\x30', (byte)'\x30',
                (byte)'\x30', (byte)'\x1C', (byte)'\x34', (byte)'\x30', (byte)'\x00', (byte)'\x04', (byte)'\x30', (byte)'\x30', (byte)'\x30', (byte)'\x31',
                (byte)'\x1C', (byte)'\x03', (byte)'\x15'
            };
            // Allows exactly one resend when the first read gets nothing.
            Boolean retryOneTime = false;

            try
            {
                serialPort.Open();

            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                {
                    WinLog.WriteErrorLog("Scanning " + serialPort.PortName + " - Opening Port get Access Denied exception: " + ex.Message);
                }
                else if (ex is System.IO.IOException)
                {
                    WinLog.WriteErrorLog("Scanning " + serialPort.PortName + " - Opening Port get Port not exist exception: " + ex.Message);
                }
                else
                {
                    WinLog.WriteErrorLog("Scanning " + serialPort.PortName + " - Opening Port get exception: " + ex.Message);
                }
                return -2;
            }

            Byte[] inData = new Byte[100];

            // Set after Open, and they apply to the Write and ReadByte calls below.
            serialPort.WriteTimeout = WriteTimeout;
            serialPort.ReadTimeout = ReadTimeout;

            try
            {
                serialPort.Write(value, 0, value.Length);

            }
            catch (TimeoutException ex)
            {
                WinLog.WriteErrorLog("Scanning " + serialPort.PortName + " - write data first try timeout: " + ex.Message);
                serialPort.Close();
                return -1;
            }

            byte data = 0x00;
            int idx = 0;
            // Reads up to 100 bytes. After at least one byte has arrived, the next timeout ends
            // the loop, so even a single-byte NACK costs one extra ReadTimeout. On a silent port
            // with 500 ms timeouts: write, wait 500 ms, resend, wait 500 ms, then -1, so about one
            // second per port.
            do
            {
                try
                {
                    data = (byte)serialPort.ReadByte();
                }
                catch (TimeoutException ex)
                {
                    if (idx == 0)
                    {
                        WinLog.WriteErrorLog("Scanning " + serialPort.PortName + " - read data first try timeout: " + ex.Message);
                        if (retryOneTime)
                        {
                            serialPort.Close();
                            return -1;
                        }
                        //retry write
                        try
                        {

                            serialPort.Write(value, 0, value.Length);
                        }
                        catch (TimeoutException exWrite)
                        {
                            WinLog.WriteErrorLog("Scanning " + serialPort.PortName + " - write data second try timeout: " + ex.Message);
                            serialPort.Close();
                            return -1;
                        }

                        retryOneTime = true;
                        // In a do-while, continue jumps to the idx < 100 test, which is still
                        // true, so the loop reads again after the resend.
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                inData[idx] = data;
                idx++;

            } while (idx < 100);

            WinLog.WriteInfo("Scanning " + serialPort.PortName + " - read data: ");
            // Dumps the full 100-byte buffer, including trailing zero bytes that were never
            // received.
            Utility.dumpData(inData, inData.Length);
            //Actually, the protocol of this product, as long as receive a char except 0x06 represent this port is OK
            //but we also need to confirm this port is really belong to Equinox, so receive a NACK is the condition 
            if (inData[0].Equals(Serial_NACK))
            {
                WinLog.WriteInfo("Scanning " + serialPort.PortName + " succeed, port is: " + serialPort.PortName);
                serialPort.Close();
                return 0;
            }
            else
            {
                WinLog.WriteInfo("Scanning " + serialPort.PortName + " get unrecognized result: ");
                Utility.dumpData(inData, inData.Length);
                serialPort.Close();
                return -3;
            }


        }

        /// <summary>
        /// Starts a new thread only when none is running; otherwise it returns true and leaves the
        /// existing loop alone. The thread is created with default options, so it is a foreground
        /// thread and keeps the process alive until the loop ends.
        /// </summary>
        public static Boolean StartReceive()
        {
            if (!ThreadStoped)
            {

                return true;
            }

            try
            {
                receiveThread = new System.Threading.Thread(new System.Threading.ThreadStart(GetTLVPakcageWithLen));
                // Set before the thread starts, which else may find KeepReceving false and end at once.
                KeepReceving = true;
                ThreadStoped = false;
                receiveThread.Start();
            }

            catch (Exception ex)
            {
                WinLog.WriteWarning("EquinoxSerial_Serial StartReceive get exception: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Blocks in ReadByte for up to ReadTimeout per byte; a timeout just loops back to re-check
        /// KeepReceving. A package is STX, two BCD length bytes, then length + 2 bytes. For
        /// example, length bytes 0x01 0x23 give 123, so 125 more bytes are read and the frame is
        /// 128 bytes. Outside a package, ACK is ignored, NACK reports a failed transaction, and any
        /// other byte is answered with NACK.
        /// </summary>
        private static void GetTLVPakcageWithLen()
        {
            byte data = 0x00;
            int idx = 0;
            // Reused for every package; idx is reset to 0 after each one, so a frame always starts
            // at remain[0].
            byte[] remain = new byte[9999];

            while (KeepReceving)
            {

                bool isTimeout = false;
                try
                {
                    data = (byte)comport.ReadByte();

                }
                catch (TimeoutException ex)
                {
                    isTimeout = true;
                }

                
                if (!isTimeout)
                {
                    if (data.Equals(Serial_ACK))
                    {
                        idx = 0;
                    }
                    else if (data.Equals(Serial_NACK))
                    {
                        //Send the path to outer Application
                        inJson inPar = EquinoxSerial_TLVStructure.inPar;
                        // Reports code "2001" for the request stored in
                        // EquinoxSerial_TLVStructure.inPar.
                        ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "2001", "Get NACK message, transaction failed!");
                        idx = 0;
                    }
                    else if (data.Equals(Serial_STX))
                    {
                        WinLog.WriteInfo("Get STX, begin receiving data");

                        // idx is 0 here, so STX always lands at remain[0].
                        remain[idx] = data;
                        idx++;

                        byte[] read_len = new byte[2];
                        int i = 0;

                        Boolean isTimeoutLen = false;
                        for (i = 0; i < 2; i++)
                        {
                            byte tmp = 0x00;
                            try
                            {
                                tmp = (byte)comport.ReadByte();
                                read_len[i] = tmp;
                            }
                            catch (TimeoutException ex)
                            {
                                isTimeoutLen = true;
                                break;
                            }

                        }
                        if (!isTimeoutLen)
                        {
                            //copy the len to remain[idx]
                            Array.Copy(read_len, 0, remain, idx, 2);

                            idx = idx + 2;
                            int actuallyLen = 0;
                            // Bytes that are not valid BCD, for example 0x1A, make this -1. The
                            // loop below then reads just 1 byte, and the short frame goes to
                            // validation.
                            int needToBeRead = Utility.ConvertBCDToInt(read_len);
                            WinLog.WriteInfo("Need read len: " + needToBeRead);
                            //include the ETX LRC, so this is the last byte
                            needToBeRead = needToBeRead + 2;

                            Boolean isTimeoutRead = false;
                            for (int j = 0; j < needToBeRead; j++)
                            {
                                byte tmp = 0x00;
                                try
                                {
                                    tmp = (byte)comport.ReadByte();
                                    // Bytes past 9999 are still read, so the stream stays in step,
                                    // and counted in actuallyLen, but they are dropped from the
                                    // frame.
                                    if (idx < remain.Length)
                                    {
                                        remain[idx] = tmp;
                                        idx++;
                                    }
                                    actuallyLen++;
                                }
                                catch (TimeoutException ex)
                                {
                                    isTimeoutRead = true;
                                    break;
                                }

                            }

                            //Get all data
                            byte[] TLVData = new byte[idx];
                            // On a timeout the partial frame is still validated; it is not thrown
                            // away first.
                            Array.Copy(remain, 0, TLVData, 0, idx);
                            WinLog.WriteInfo("actually read " + actuallyLen + " bytes, time out is: " + isTimeoutRead);
                            // The branch below reads TLVInStructure.TranCode right after this
                            // call, so it relies on the validation having filled TLVInStructure
                            // from this frame.
                            if (EquinoxSerial_TLVUtility.TLV_Structure_Validation(TLVData))
                            {
                                // ACK goes out before any reply frame, so the terminal always sees
                                // the acknowledgement first.
                                SendACK();
                                // A comm-test request is answered here on the receive thread with
                                // fixed field values. TLVOutStructure is shared state that init()
                                // resets before it is filled.
                                if (EquinoxSerial_TLVStructure.TLVInStructure.TranCode.SequenceEqual(EquinoxSerial_TranCode.TRANCODE_COMMTEST))
                                {
                                    EquinoxSerial_TLVStructure.TLVOutStructure.init();
                                    EquinoxSerial_TLVStructure.TLVOutStructure.version = 0x32;
                                    EquinoxSerial_TLVStructure.TLVOutStructure.indictor = 0x31;
                                    byte[] tmpTrancode = { 0x44, 0x30 };
                                    Array.Copy(tmpTrancode, EquinoxSerial_TLVStructure.TLVOutStructure.TranCode, 2);

                                    byte[] tmpRespcode = { 0x20, 0x20 };
                                    Array.Copy(tmpRespcode, EquinoxSerial_TLVStructure.TLVOutStructure.RespCode, 2);

                                    EquinoxSerial_TLVStructure.TLVOutStructure.MoreIndicator = 0x30;

                                    EquinoxSerial_TLVStructure.Fields OperationalStatus = new EquinoxSerial_TLVStructure.Fields();
                                    Array.Copy(EquinoxSerial_TLVTags.TAG_OPERATIONALSTATUS, 0, OperationalStatus.tag, 0, 2);
                                    byte[] tmpOperationalStatus = { 0x30 };
                                    OperationalStatus.value = new byte[1];
                                    Array.Copy(tmpOperationalStatus, 0, OperationalStatus.value, 0, 1);
                                    EquinoxSerial_TLVStructure.TLVOutStructure.fields.Add(OperationalStatus);


                                    EquinoxSerial_TLVStructure.Fields TerminalSoftwareVersion = new EquinoxSerial_TLVStructure.Fields();
                                    Array.Copy(EquinoxSerial_TLVTags.TAG_TERMINALSOFTWAREVERSION, 0, TerminalSoftwareVersion.tag, 0, 2);
                                    byte[] tmpTerminalSoftwareVersion = { 0x20, 0x20, 0x20, 0x20, 0x53, 0x46, 0x41, 0x5F,
                                    0x32, 0x2E, 0x30, 0x2E, 0x32, 0x32, 0x36};
                                    TerminalSoftwareVersion.value = new byte[15];
                                    Array.Copy(tmpTerminalSoftwareVersion, 0, TerminalSoftwareVersion.value, 0, 15);
                                    EquinoxSerial_TLVStructure.TLVOutStructure.fields.Add(TerminalSoftwareVersion);


                                    // BuildTLVMsg serialises the TLVOutStructure just filled
                                    // above, so the fields must be complete before this call.
                                    byte[] SendToTeminal = EquinoxSerial_Client.BuildTLVMsg();
                                    SendData(SendToTeminal);

                                }
                                else
                                {
                                    WinLog.WriteInfo("Get TranCode is:");
                                    Utility.dumpData(EquinoxSerial_TLVStructure.TLVInStructure.TranCode, 2);
                                    // Every other transaction code is handed on as a result rather
                                    // than answered here.
                                    EquinoxSerial_TLVStructure.GetResultInJSONAndSend();
                                }

                            }
                            //respons NACK to terminal
                            else
                            {
                                // Same single NACK byte that SendNACK writes.
                                SendData(new byte[1] { Serial_NACK });
                            }

                        }
                        else
                        {
                            // A timeout while reading the two length bytes drops the package and
                            // answers NACK.
                            WinLog.WriteInfo("Cannot get 2 bytes TLV package length");
                            SendNACK();
                        }

                        idx = 0;

                    }
                    else
                    {
                        WinLog.WriteInfo("GettingPackage is false, and this data is illegal, trash it, send NACK to terminal");
                        SendNACK();
                        idx = 0;
                    }
                }
            }

            // This is reached only after KeepReceving is cleared. If an exception escapes the
            // loop, ThreadStoped stays false.
            ThreadStoped = true;
        }

        /// <summary>
        /// Alternative framing: it ends a package on ETX plus one following byte instead of using a
        /// length. An ETX byte value inside the body therefore ends the package early. The loop has
        /// no exit condition and never checks KeepReceving. Whenever GettingPakcage is false, idx
        /// is 0, because every path that ends a package resets it.
        /// </summary>
        private static void GetDataOneByOne()
        {
            byte data = 0x00;
            int idx = 0;
            byte[] remain = new byte[9999];
            Boolean receive_ETX = false;

            while (true)
            {

                bool isTimeout = false;
                try
                {
                    data = (byte)comport.ReadByte();

                }
                catch (TimeoutException ex)
                {
                    isTimeout = true;
                }


                if (!isTimeout)
                {
                    if (GettingPakcage)
                    {
                        // A package longer than 9999 bytes is dropped with NACK instead of
                        // overrunning the buffer.
                        if (idx >= remain.Length)
                        {
                            WinLog.WriteInfo("Package exceeds receive buffer, trash it, send NACK to terminal");
                            GettingPakcage = false;
                            receive_ETX = false;
                            SendNACK();
                            idx = 0;
                            continue;
                        }
                        remain[idx] = data;
                        idx++;
                        // receive_ETX was set by the previous byte, so this byte is the one that
                        // follows ETX and it completes the package.
                        if (receive_ETX)
                        {
                            GettingPakcage = false;
                            receive_ETX = false;
                            byte[] TLVData = new byte[idx];
                            Array.Copy(remain, 0, TLVData, 0, idx);
                            if (EquinoxSerial_TLVUtility.TLV_Structure_Validation(TLVData))
                            {
                                SendACK();
                                if (EquinoxSerial_TLVStructure.TLVInStructure.TranCode.SequenceEqual(EquinoxSerial_TranCode.TRANCODE_COMMTEST))
                                {
                                    EquinoxSerial_TLVStructure.TLVOutStructure.init();
                                    EquinoxSerial_TLVStructure.TLVOutStructure.version = 0x32;
                                    EquinoxSerial_TLVStructure.TLVOutStructure.indictor = 0x31;
                                    byte[] tmpTrancode = { 0x44, 0x30 };
                                    Array.Copy(tmpTrancode, EquinoxSerial_TLVStructure.TLVOutStructure.TranCode, 2);

                                    byte[] tmpRespcode = { 0x20, 0x20 };
                                    Array.Copy(tmpRespcode, EquinoxSerial_TLVStructure.TLVOutStructure.RespCode, 2);

                                    EquinoxSerial_TLVStructure.TLVOutStructure.MoreIndicator = 0x30;

                                    EquinoxSerial_TLVStructure.Fields OperationalStatus = new EquinoxSerial_TLVStructure.Fields();
                                    Array.Copy(EquinoxSerial_TLVTags.TAG_OPERATIONALSTATUS, 0, OperationalStatus.tag, 0, 2);
                                    byte[] tmpOperationalStatus = { 0x30 };
                                    OperationalStatus.value = new byte[1];
                                    Array.Copy(tmpOperationalStatus, 0, OperationalStatus.value, 0, 1);
                                    EquinoxSerial_TLVStructure.TLVOutStructure.fields.Add(OperationalStatus);


                                    EquinoxSerial_TLVStructure.Fields TerminalSoftwareVersion = new EquinoxSerial_TLVStructure.Fields();
                                    Array.Copy(EquinoxSerial_TLVTags.TAG_TERMINALSOFTWAREVERSION, 0, TerminalSoftwareVersion.tag, 0, 2);
                                    byte[] tmpTerminalSoftwareVersion = { 0x20, 0x20, 0x20, 0x20, 0x53, 0x46, 0x41, 0x5F,
                                    0x32, 0x2E, 0x30, 0x2E, 0x32, 0x32, 0x36};
                                    TerminalSoftwareVersion.value = new byte[15];
                                    Array.Copy(tmpTerminalSoftwareVersion, 0, TerminalSoftwareVersion.value, 0, 15);
                                    EquinoxSerial_TLVStructure.TLVOutStructure.fields.Add(TerminalSoftwareVersion);

                                    byte[] SendToTeminal = EquinoxSerial_Client.BuildTLVMsg();
                                    SendData(SendToTeminal);

                                }
                                else
                                {
                                    WinLog.WriteInfo("Get TranCode is:");
                                    Utility.dumpData(EquinoxSerial_TLVStructure.TLVInStructure.TranCode, 2);
                                    EquinoxSerial_TLVStructure.GetResultInJSONAndSend();
                                }

                            }
                            else
                            {
                                SendData(new byte[1] { Serial_NACK });
                            }
                            idx = 0;
                        }
                        else if (data.Equals(Serial_ETX))
                        {
                            WinLog.WriteWarning("get ETX, read last one byte");
                            receive_ETX = true;
                        }

                    }
                    else
                    {
                        // An ACK outside a package is ignored and nothing is sent back.
                        if (data.Equals(Serial_ACK))
                        {
                        }
                        else if (data.Equals(Serial_NACK))
                        {
                            //Send the path to outer Application
                            inJson inPar = EquinoxSerial_TLVStructure.inPar;
                            ServiceResponse.SendResult(inPar.Type, inPar.Command, inPar.POSModel, inPar.CustomParam, "2001", "Get NACK message, transaction failed!");
                        }
                        else if (data.Equals(Serial_STX))
                        {
                            WinLog.WriteInfo("Get STX, begin receiving data");
                            GettingPakcage = true;
                            remain[idx] = data;
                            idx++;
                        }
                        else
                        {
                            WinLog.WriteInfo("GettingPackage is false, and this data is illegal, trash it, send NACK to terminal");
                            SendNACK();
                            idx = 0;
                        }
                    }
                }


            }
        }


        /// <summary>
        /// Goes through SendData, so the NACK is also logged, and a write timeout is silently
        /// ignored.
        /// </summary>
        private static void SendNACK()
        {
            SendData(new byte[1] { Serial_NACK });
        }

        private static void SendACK()
        {
            SendData(new byte[1] { Serial_ACK });
        }

        /// <summary>
        /// Needs g_ports to be set; a null array throws NullReferenceException instead of returning
        /// -1.
        /// </summary>
        public static Int32 CheckPorts()
        {

            if (g_ports.Length == 0) return -1;

            return 0;
        }

        /// <summary>
        /// Returns "ERR" when the file cannot be loaded. Otherwise it returns the text of the first
        /// child named Node, compared case-sensitively, under the first EquinoxSerial node that has
        /// one, and "" when none exists. An element that exists but has no text also returns "". A
        /// file without a CTIS root throws instead of returning "ERR".
        /// </summary>
        public static string GetConfig_EquinoxSerial(string Node)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();

            string configFile = CTISFunctions.ConfigFile;
            try
            {
                xmlDoc.Load(configFile);
            }
            catch (Exception ex)
            {
                WinLog.WriteInfo("Open config.xml get exception: " + ex.Message);
                return "ERR";
            }
            System.Xml.XmlNode root = xmlDoc.SelectSingleNode("CTIS");
            System.Xml.XmlNodeList rootlist = root.ChildNodes;

            foreach (System.Xml.XmlNode row in rootlist) // Traverse all children of the root node
            {
                if (row.Name == ("EquinoxSerial"))
                {
                    foreach (System.Xml.XmlNode single_node in row.ChildNodes)
                    {
                        if (single_node.Name.Equals(Node))
                        {
                            return single_node.InnerText;
                        }
                    }
                }
            }
            return "";

        }
    }
}

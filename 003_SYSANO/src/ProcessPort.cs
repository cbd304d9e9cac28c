/*
 * Finds which serial port has a payment terminal on it and writes that port name into an XML
 * config file. A scan method first reads serial settings from the server config into the shared
 * fields, using defaults where needed. It then fills g_ports with the system's port names and
 * stops early through CheckPorts if the list is empty. Ports are probed from the last name to the
 * first with the matching findPorts method, which opens the port with the shared settings, sends a
 * fixed probe frame and judges the reply. The first port that answers as expected is saved by
 * updatecfg, and the scan ends there.
 */
using System;
using System.IO.Ports;
using System.ServiceProcess;
using System.Text;
using System.Xml;

namespace SYSANO
{
    class ProcessPort
    {
        public WindowsEventLog WinLog = new WindowsEventLog();
        /// <summary>
        /// These serial settings start at the defaults shown and are overwritten from the server
        /// config at the start of each scan. The findPorts methods read them, so calling a
        /// findPorts method directly uses whatever the last scan left, or these defaults.
        /// </summary>
        private int Baudrate = 9600;
        /// <summary>
        /// Kept as text. The findPorts methods map none, even, odd, mark and space without regard
        /// to case, and treat any other word as no parity.
        /// </summary>
        private string Parity = "none";
        private int Stopbits = 1;
        private int Databits = 8;
        /// <summary>
        /// Timeouts in milliseconds, applied to SerialPort.WriteTimeout and ReadTimeout after the
        /// port is opened.
        /// </summary>
        private int WriteTimout = 500;
        private int ReadTimeout = 2500;
        /// <summary>
        /// Filled by each scan from SerialPort.GetPortNames. CheckPorts reads its Length and the
        /// findPorts methods index into it, so it must be set before any of them is called.
        /// </summary>
        public string[] g_ports;

        /// <summary>
        /// Returns 0 when a port passes findPorts_iPP350 and its name is written to FileName.
        /// Returns CheckPorts' -1 when no ports exist, and -1 when every port fails or an exception
        /// escapes a probe. The probe's own codes -2 and -3 are never passed back.
        /// </summary>
        public int doiPP350Scan(string FileName)
        {
            WinLog.WriteInfo("Begin iPP350 COM Port Scanning...");
            string val;
            // Each numeric setting follows the same rule. An empty value, the literal ERR, or text
            // that Int32.Parse rejects all give the default. For example, "19200" gives 19200,
            // while "fast" or "" gives 9600.
            val = Zaltavex_Server.GetServerConfigNodeValue("Baudrate");
            if (val.Equals("") || val.Equals("ERR"))
            {
                Baudrate = 9600;
            }
            else
            {
                try
                {
                    this.Baudrate = Int32.Parse(val);
                }
                catch (Exception)
                {
                    Baudrate = 9600;
                }
            }
            // Parity is stored as text without any check of its value. An unknown word turns into
            // no parity later, in findPorts_iPP350.
            Parity = Zaltavex_Server.GetServerConfigNodeValue("Parity");
            if (this.Parity.Equals("") || this.Parity.Equals("ERR"))
            {
                this.Parity = "none";
            }
            string stopb;
            stopb = Zaltavex_Server.GetServerConfigNodeValue("Stopbits");
            if (stopb.Equals("") || stopb.Equals("ERR"))
            {
                this.Stopbits = 1;
            }
            else
            {
                try
                {
                    this.Stopbits = Int32.Parse(stopb);
                }
                catch (Exception)
                {
                    Stopbits = 1;
                }
            }

            string databitstr;
            databitstr = Zaltavex_Server.GetServerConfigNodeValue("Databits");
            if (databitstr.Equals("") || databitstr.Equals("ERR"))
            {
                this.Databits = 8;
            }
            else
            {
                try
                {
                    this.Databits = Int32.Parse(databitstr);
                }
                catch (Exception)
                {
                    this.Databits = 8;
                }
            }

            string cOMWriteTimoutstr;
            cOMWriteTimoutstr = Zaltavex_Server.GetServerConfigNodeValue("COMWriteTimout");
            if (cOMWriteTimoutstr.Equals("") || cOMWriteTimoutstr.Equals("ERR"))
            {
                this.WriteTimout = 500;
            }
            else
            {
                try
                {
                    this.WriteTimout = Int32.Parse(cOMWriteTimoutstr);
                }
                catch (Exception)
                {
                    this.WriteTimout = 500;
                }
            }

            string cOMReadTimoutstr;
            cOMReadTimoutstr = Zaltavex_Server.GetServerConfigNodeValue("COMReadTimout");
            if (cOMReadTimoutstr.Equals("") || cOMReadTimoutstr.Equals("ERR"))
            {
                this.ReadTimeout = 2500;
            }
            else
            {
                try
                {
                    this.ReadTimeout = Int32.Parse(cOMReadTimoutstr);
                }
                catch (Exception)
                {
                    this.ReadTimeout = 2500;
                }
            }

            // The port list is refreshed on every scan, so a port that appeared since the last
            // scan is included.
            g_ports = SerialPort.GetPortNames();
            // An empty list returns -1 here, before any port is opened and without touching the
            // config file.
            int ret = CheckPorts();
            if (ret != 0)
            {
                this.WinLog.WriteErrorLog("CheckPorts function get return value " + ret + ", Scan Port fail!");
                return ret;
            }
            try
            {
                // The loop walks from the highest index down. With ports COM1, COM3 and COM7, i
                // starts at 3 and is decremented to 2, so COM7 is probed first, then COM3, then
                // COM1. A non-zero result just moves on to the next port.
                for (int i = g_ports.Length; i > 0;)
                {
                    i--;
                    ret = 0;
                    ret = findPorts_iPP350(i);
                    if (ret == 0)
                    {
                        // Only the first matching port is written, and ports with lower indexes
                        // are not probed after it.
                        updatecfg(g_ports[i], FileName);
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception thrown by a probe or by updatecfg ends the whole scan rather than
                // skipping one port. One case is SerialPort rejecting a configured data-bit value.
                WinLog.WriteErrorLog("Catch Exception when processing COM port list: " + ex.Message);
                return -1;
            }

            // Reached only after every port returned non-zero.
            return -1;
        }

        /// <summary>
        /// Uses the same config reading and downward port walk as doiPP350Scan, but each port is
        /// judged by findPorts. Returns 0 on a saved match, and -1 when no ports exist, none
        /// matched, or an exception escaped.
        /// </summary>
        public int doMiuraM010Scan(string FileName)
        {
            WinLog.WriteInfo("Executing COM Port Scanning...");
            
            string val;
            // Settings are read again on every call, so config edits take effect on the next scan.
            val = Zaltavex_Server.GetServerConfigNodeValue("Baudrate");
            if (val.Equals("") || val.Equals("ERR")) 
            {
                this.Baudrate = 9600;
            }
            else
            {
                try
                {
                    this.Baudrate = Int32.Parse(val);
                }
                catch (Exception)
                {
                    this.Baudrate = 9600;
                }
            }
            Parity = Zaltavex_Server.GetServerConfigNodeValue("Parity");
            if (this.Parity.Equals("") || this.Parity.Equals("ERR"))
            {
                this.Parity = "none";
            }
            string stopb;
            stopb = Zaltavex_Server.GetServerConfigNodeValue("Stopbits");
            if (stopb.Equals("") || stopb.Equals("ERR"))
            {
                this.Stopbits = 1;
            }
            else
            {
                try
                {
                    this.Stopbits = Int32.Parse(stopb);
                }
                catch (Exception)
                {
                    this.Stopbits = 1;
                }
            }

            string databitstr;
            databitstr = Zaltavex_Server.GetServerConfigNodeValue("Databits");
            if (databitstr.Equals("") || databitstr.Equals("ERR"))
            {
                this.Databits = 8;
            }
            else
            {
                try
                {
                    this.Databits = Int32.Parse(databitstr);
                }
                catch (Exception)
                {
                    this.Databits = 8;
                }
            }

            string cOMWriteTimoutstr;
            cOMWriteTimoutstr = Zaltavex_Server.GetServerConfigNodeValue("COMWriteTimout");
            if (cOMWriteTimoutstr.Equals("") || cOMWriteTimoutstr.Equals("ERR"))
            {
                this.WriteTimout = 500;
            }
            else
            {
                try
                {
                    this.WriteTimout = Int32.Parse(cOMWriteTimoutstr);
                }
                catch (Exception)
                {
                    this.WriteTimout = 500;
                }
            }

            string cOMReadTimoutstr;
            cOMReadTimoutstr = Zaltavex_Server.GetServerConfigNodeValue("COMReadTimout");
            if (cOMReadTimoutstr.Equals("") || cOMReadTimoutstr.Equals("ERR"))
            {
                this.ReadTimeout = 2500;
            }
            else
            {
                try
                {
                    this.ReadTimeout = Int32.Parse(cOMReadTimoutstr);
                }
                catch (Exception)
                {
                    this.ReadTimeout = 2500;
                }
            }

            g_ports = SerialPort.GetPortNames();
            int ret = CheckPorts();
            if (ret != 0)
            {
                this.WinLog.WriteErrorLog("CheckPorts function get return value " + ret + ", Scan Port fail!");
                return ret;
            }
            try
            {
                for (int i = g_ports.Length; i > 0;)
                {
                    i--;
                    ret = 0;
                    // findPorts sends a different probe frame and uses a text search on the reply
                    // instead of the byte comparison in findPorts_iPP350.
                    ret = this.findPorts(i);
                    if (ret == 0)
                    {
                        this.updatecfg(g_ports[i], FileName);
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                this.WinLog.WriteErrorLog("Catch Exception when processing COM port list: " + ex.Message);
                return -1;
            }

            return -1;
        }

        /// <summary>
        /// Returns -1 for an empty port list and 0 otherwise. g_ports must already be set, since a
        /// null array would throw on Length.
        /// </summary>
        public int CheckPorts()
        {
            if (g_ports.Length == 0)
            {
                return -1;
            }
            else
            {
                return 0;
            }

        }

        /// <summary>
        /// Replaces the text of every Port child of the first PaymentDevice element in the XML file
        /// with comport, then saves the file in place. An empty comport leaves the file untouched.
        /// Load and save failures are only logged, so the calling scan still returns 0.
        /// </summary>
        private void updatecfg(String comport, String FileName)
        {

            if (comport.Length == 0)
            {
                return;
            }
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, any external DTDs or entities the file refers to are not fetched
            // while loading.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(FileName);
            }
            catch (Exception ex)
            {
                WinLog.WriteErrorLog("Open chipdna.config.xml get exception when scanning port: " + ex.Message);
                return;
            }

            // If no PaymentDevice element exists, xnl[0] is null and the ChildNodes access throws.
            // That exception is not caught here, so it reaches the scan's catch, which returns -1.
            XmlNodeList xnl = xmlDoc.DocumentElement.GetElementsByTagName("PaymentDevice");
            xnl = xnl[0].ChildNodes;

            // Only direct children are checked, and every child named Port is updated, so several
            // Port nodes would all receive the same value.
            for (int i = 0; i < xnl.Count; i++)
            {
                XmlNode xnf = xnl[i] as XmlNode;
                if (xnf.Name == "Port")
                {
                    WinLog.WriteInfo("Find Port node, port is: " + comport);
                    xnf.InnerText = comport;
                }
            }
            // The file is saved even when no Port node was found, in which case its content is
            // unchanged.
            try
            {
                xmlDoc.Save(FileName);
            }
            catch (Exception ex)
            {
                WinLog.WriteErrorLog("Save chipdna.config.xml get exception when scanning port: " + ex.Message);
            }

        }

        /// <summary>
        /// Probes g_ports[i] with the shared serial settings. Returns 0 when the reply contains the
        /// text mpi in any case, -1 when writing the probe times out, -2 when the port cannot be
        /// opened, and -3 for any other reply. The port is closed before the 0, -1 and -3 returns.
        /// </summary>
        public int findPorts(int i)
        {
            const int MAX_BYTES = 100;
            bool probeResent;

            SerialPort port = new SerialPort();

            port.BaudRate = Baudrate;
            port.PortName = g_ports[i];
            // Parity text is lowercased first, so None or NONE also match. Unknown words fall back
            // to Parity.None.
            switch (Parity.ToLower())
            {
                case "none":
                    port.Parity = System.IO.Ports.Parity.None;
                    break;
                case "even":
                    port.Parity = System.IO.Ports.Parity.Even;
                    break;
                case "odd":
                    port.Parity = System.IO.Ports.Parity.Odd;
                    break;
                case "mark":
                    port.Parity = System.IO.Ports.Parity.Mark;
                    break;
                case "space":
                    port.Parity = System.IO.Ports.Parity.Space;
                    break;
                default:
                    port.Parity = System.IO.Ports.Parity.None;
                    break;
            }

            // SerialPort accepts only 5 to 8 data bits and throws for any other value. Nothing
            // here catches that exception, so it reaches the calling scan and stops it.
            port.DataBits = Databits;

            // Configured numbers map as 1 to One, 2 to Two, and 3 to OnePointFive. 0 and any
            // other number fall back to One.
            switch (Stopbits)
            {
                case 0:
                    port.StopBits = StopBits.One;
                    break;
                case 1:
                    port.StopBits = StopBits.One;
                    break;
                case 2:
                    port.StopBits = StopBits.Two;
                    break;
                case 3:
                    port.StopBits = StopBits.OnePointFive;
                    break;
                default:
                    port.StopBits = StopBits.One;
                    break;
            }

            byte[] write_data = new byte[] { 0x01, 0x00, 0x04, 0xD0, 0x00, 0x00, 0x00, 0xD5 };
            // Records whether the single resend has been used, so the probe is written at most
            // twice.
            probeResent = false;

            try
            {
                // Open failures are sorted by exception type only to choose the log message. All
                // of them return -2, so the scan moves on to the next port.
                port.Open();
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                {
                    WinLog.WriteErrorLog("Scanning " + port.PortName + " - Opening Port get Access Denied exception: " + ex.Message);
                }
                else if (ex is System.IO.IOException)
                {
                    WinLog.WriteErrorLog("Scanning " + port.PortName + " - Opening Port get Port not exist exception: " + ex.Message);
                }
                else
                {
                    WinLog.WriteErrorLog("Scanning " + port.PortName + " - Opening Port get exception: " + ex.Message);
                }
                return -2;
            }

            byte[] data = new byte[MAX_BYTES];
            // Set after Open. Each Write and each ReadByte call is bounded separately by these
            // values, in milliseconds.
            port.WriteTimeout = WriteTimout;
            port.ReadTimeout = ReadTimeout;

            try
            {
                // If the first write times out, the method returns -1 at once without resending.
                port.Write(write_data, 0, write_data.Length);
            }
            catch (System.TimeoutException ex)
            {
                WinLog.WriteErrorLog("Scanning " + port.PortName + " - write data first try timeout: " + ex.Message);
                port.Close();
                return -1;
            }

            // Reads one byte at a time into data until 100 bytes are stored or a read times out
            // after at least one byte. A timeout before anything is stored resends the probe once.
            byte b = 0;
            int i_count = 0;
            do
            {
                try
                {
                    b = (byte)port.ReadByte();
                }
                catch (System.TimeoutException ex)
                {
                    if (i_count == 0)
                    {
                        WinLog.WriteErrorLog("Scanning " + port.PortName + " - read data first try timeout: " + ex.Message);
                        if (probeResent)
                        {
                            port.Close();
                            return -1;
                        }
                        try
                        {
                            port.Write(write_data, 0, write_data.Length);
                        }
                        catch (System.TimeoutException)
                        {
                            WinLog.WriteErrorLog("Scanning " + port.PortName + " - write data second try timeout: " + ex.Message);
                            port.Close();
                            return -1;
                        }
                        probeResent = true;
                    }
                    else
                    {
                        break;
                    }
                }
                data[i_count] = b;
                i_count++;
            } while (i_count < MAX_BYTES);

            // All 100 bytes are decoded with Encoding.Default, including the zero bytes after the
            // reply. The text is then lowercased so the mpi search ignores case.
            String data2 = Encoding.Default.GetString(data);
            data2 = data2.ToLower();
            WinLog.WriteInfo("Scanning " + port.PortName + " - read data: " + data2);

            // Example: a reply with MPI or Mpi anywhere in its first 100 bytes gives id >= 0, and
            // the method returns 0.
            int id = data2.IndexOf("mpi", 0);
            // The port is closed before the result is judged, so both the 0 and -3 paths release
            // it.
            port.Close();
            if (id >= 0)
            {
                WinLog.WriteInfo("Scanning " + port.PortName + " succeed, port is: " + port.PortName);
                return 0;
            }
            else
            {
                WinLog.WriteInfo("Scanning " + port.PortName + " get unrecognized result: " + data2);
                return -3;
            }

        }

        /// <summary>
        /// Uses the same port setup, read loop, and open and write codes as findPorts, but with its
        /// own probe frame and a byte test on the reply instead of a text search. Returns 0 when
        /// the first byte is 0x06 and the next four match expectRet. Returns -1 when a write times
        /// out or nothing arrives after the resend, -2 when the port will not open, and -3 for any
        /// other reply.
        /// </summary>
        public int findPorts_iPP350(int i)
        {
            const int MAX_BYTES = 100;
            bool probeResent;

            SerialPort port = new SerialPort();

            port.BaudRate = Baudrate;
            port.PortName = g_ports[i];
            switch (Parity.ToLower())
            {
                case "none":
                    port.Parity = System.IO.Ports.Parity.None;
                    break;
                case "even":
                    port.Parity = System.IO.Ports.Parity.Even;
                    break;
                case "odd":
                    port.Parity = System.IO.Ports.Parity.Odd;
                    break;
                case "mark":
                    port.Parity = System.IO.Ports.Parity.Mark;
                    break;
                case "space":
                    port.Parity = System.IO.Ports.Parity.Space;
                    break;
                default:
                    port.Parity = System.IO.Ports.Parity.None;
                    break;
            }

            port.DataBits = Databits;

            // Stop bits use the same mapping as in findPorts.
            switch (Stopbits)
            {
                case 0:
                    port.StopBits = StopBits.One;
                    break;
                case 1:
                    port.StopBits = StopBits.One;
                    break;
                case 2:
                    port.StopBits = StopBits.Two;
                    break;
                case 3:
                    port.StopBits = StopBits.OnePointFive;
                    break;
                default:
                    port.StopBits = StopBits.One;
                    break;
            }

            byte[] write_data = new byte[] { 0x02, 0x30, 0x38, 0x2E, 0x30, 0x03, 0x15 };
            probeResent = false;

            try
            {
                port.Open();
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                {
                    WinLog.WriteErrorLog("Scanning " + port.PortName + " - Opening Port get Access Denied exception: " + ex.Message);
                }
                else if (ex is System.IO.IOException)
                {
                    WinLog.WriteErrorLog("Scanning " + port.PortName + " - Opening Port get Port not exist exception: " + ex.Message);
                }
                else
                {
                    WinLog.WriteErrorLog("Scanning " + port.PortName + " - Opening Port get exception: " + ex.Message);
                }
                return -2;
            }

            byte[] data = new byte[MAX_BYTES];
            port.WriteTimeout = WriteTimout;
            port.ReadTimeout = ReadTimeout;

            try
            {
                port.Write(write_data, 0, write_data.Length);
            }
            catch (System.TimeoutException ex)
            {
                WinLog.WriteErrorLog("Scanning " + port.PortName + " - write data first try timeout: " + ex.Message);
                port.Close();
                return -1;
            }

            byte b = 0;
            int i_count = 0;
            do
            {
                try
                {
                    b = (byte)port.ReadByte();
                }
                catch (System.TimeoutException ex)
                {
                    if (i_count == 0)
                    {
                        WinLog.WriteErrorLog("Scanning " + port.PortName + " - read data first try timeout: " + ex.Message);
                        if (probeResent)
                        {
                            port.Close();
                            return -1;
                        }
                        try
                        {
                            port.Write(write_data, 0, write_data.Length);
                        }
                        catch (System.TimeoutException)
                        {
                            WinLog.WriteErrorLog("Scanning " + port.PortName + " - write data second try timeout: " + ex.Message);
                            port.Close();
                            return -1;
                        }
                        probeResent = true;
                        // In a do-while, continue jumps to the while test, so the failed read
                        // stores nothing and i_count stays 0. A second silent read then reaches
                        // the probeResent check and returns -1. With ReadTimeout 2500, a silent
                        // port costs two 2.5 s read waits.
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                data[i_count] = b;
                i_count++;
            } while (i_count < MAX_BYTES);

            WinLog.WriteInfo("Scanning " + port.PortName + " - read data: ");
            // dumpData is given the whole 100-byte buffer, including the zero bytes after the
            // reply.
            Utility.dumpData(data, data.Length);
            // The port is closed before the reply is judged, so none of the returns below needs to
            // close it.
            port.Close();
            
            // what it return is handshake ACK. we just simple to check
            if (data[0].Equals(0x06))
            {
                if (data.Length > 1)
                {
                    // compare the bytes following ACK
                    byte[] expectRet = { 0x02, 0x30, 0x38, 0x2E };
                    // Compares data[1] through data[4] with expectRet[0] through expectRet[3]. The
                    // bound index <= expectRet.Length stops at 4, so later bytes are ignored.
                    // Example: a lone 0x06 fails, because data[1] is still 0 and does not match
                    // expectRet[0].
                    for (int index = 1; index < data.Length && index <= expectRet.Length; index++)
                    {
                        if (data[index].Equals(expectRet[index - 1]) == false)
                        {
                            WinLog.WriteInfo("Scanning " + port.PortName + " get unrecognized result: ");
                            Utility.dumpData(data, data.Length);
                            return -3;
                        }
                    }
                    WinLog.WriteInfo("Scanning " + port.PortName + " succeed, port is: " + port.PortName);
                    return 0;
                }
                else
                {
                    WinLog.WriteInfo("Scanning " + port.PortName + " succeed, port is: " + port.PortName);
                    return 0;
                }
            }
            // this is not iPP350
            WinLog.WriteInfo("Scanning " + port.PortName + " get unrecognized result: ");
            // Reached when the first received byte is not 0x06.
            Utility.dumpData(data, data.Length);
            return -3;
        }
    }
}

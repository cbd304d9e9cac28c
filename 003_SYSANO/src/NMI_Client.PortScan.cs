/*
 * Finds the serial port that has a terminal attached by writing a fixed command frame to each port
 * the system reports and checking the first byte of whatever comes back. doNMIScan refreshes the
 * shared g_ports array and uses CheckPorts to reject an empty list. It then calls findPorts_NMI
 * once per index, from the last index down to the first, and returns the first port name that
 * answers, or "ERR" if none does. findPorts_NMI opens, configures, writes to, reads from and
 * closes one port per call, using the line settings held in the fields below. CheckPorts and
 * findPorts_NMI both read g_ports, so a scan must have filled it first.
 */
using System;
using PaymentGateway.EmvSdk;
using Newtonsoft.Json;
using System.IO.Ports;

namespace SYSANO
{
    public partial class NMI_Client : PgIngenicoController
    {

        /// <summary>
        /// Port names from the most recent scan. findPorts_NMI takes an index into this array, so
        /// it must be filled before that method is called.
        /// </summary>
        internal string[] g_ports;
        /// <summary>
        /// Line settings applied to every probed port; as instance fields they can be changed
        /// before calling doNMIScan. The two timeouts are in milliseconds, which is the unit
        /// SerialPort uses.
        /// </summary>
        internal int Baudrate = 9600;
        internal string Parity = "none";
        internal int Stopbits = 1;
        internal int Databits = 8;
        internal int WriteTimeout = 500;
        internal int ReadTimeout = 500;
        internal string Port = "COM1";

        /// <summary>
        /// Get all avaliable serial port in this platfrom and find out the port for NMI terminal </summary>
        /// <returns>string: the avaliable Serial Port name, if no NMI terminal avaliable,return "ERR" </returns>
        public string doNMIScan()
        {
            // The result is never null: it is either a port name or "ERR", and "ERR" covers an
            // empty port list, no port answering, and an exception during probing.
            WinLog.WriteWarning("doEquinoxScan finish call SetSerialParameters");

            g_ports = null;
            // The list is fetched again on every call, so a port added since the last scan is
            // included.
            g_ports = SerialPort.GetPortNames();

            Int32 iRet = CheckPorts();

            if (iRet != 0)
            {
                WinLog.WriteErrorLog("CheckPorts function get return value " + iRet + ", Scan Port fail!");
                return "ERR";
            }

            // Exceptions that findPorts_NMI does not catch itself (anything other than read or
            // write timeouts) land here and end the whole scan, so the remaining ports are not
            // probed.
            try
            {
                int i_port = g_ports.Length;

                // Ports are probed from the end of the array. For example, if the system reports
                // COM1 and COM3, i_port starts at 2, COM3 (index 1) is tried first, and COM1 is
                // tried only if COM3 does not return 0.
                while (0 < i_port)
                {
                    --i_port;

                    iRet = findPorts_NMI(i_port);

                    if (iRet == 0)
                    {
                        return g_ports[i_port];
                    }

                }//while (0 < i_port)

            }
            catch (Exception Ex)
            {
                WinLog.WriteErrorLog("Catch Exception when processing COM port list: " + Ex.Message);
                return "ERR";
            }


            return "ERR";
        }


        /// <summary>
        /// Check available port     
        /// </summary>
        public Int32 CheckPorts()
        {
            // Reads g_ports.Length, so g_ports must not be null. Returns -1 when no ports were
            // found and 0 otherwise.
            if (g_ports.Length == 0)
                return -1;
            else
                return 0;
        }


        /// <summary>
        /// Send the idle mode command on the port and check the terminal response.
        /// if the terminal answers as expected, return 0;
        /// else return error code.
        /// </summary>
        /// <param name="i">the index of Port to scan </param>
        public Int32 findPorts_NMI(Int32 i)
        {
            // Return codes: 0 when the first reply byte matches, -1 when the write times out or no
            // byte arrives after the first send and one resend, -2 when the port cannot be opened,
            // and -3 when a reply came but did not match. doNMIScan treats only 0 as success.
            bool boResend = false;
            SerialPort port = new SerialPort();

            port.BaudRate = Baudrate;

            port.PortName = g_ports[i];

            // The parity text is lower-cased before it is compared, so "Even" and "EVEN" both
            // select Even. Unrecognised text falls back to None.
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

            // Stopbits values 0 and 1 both give one stop bit, 2 gives two, 3 gives one and a half,
            // and any other value gives one.
            switch (Stopbits)
            {
                case 0:
                    port.StopBits = StopBits.One; break;
                case 1:
                    port.StopBits = StopBits.One; break;
                case 2:
                    port.StopBits = StopBits.Two; break;
                case 3:
                    port.StopBits = StopBits.OnePointFive; break;
                default:
                    port.StopBits = StopBits.One;
                    break;
            }

           // This fixed frame is written unchanged to each candidate port, both on the first
           // attempt and on the single resend.
           byte[] ActivateIdleMode = { 0x02, 0x00, 0x27, 0x36, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
            0x30, 0x30, 0x31, 0x30, 0x32, 0x30, 0x30, 0x30, 0x30, 0x1C, 0x34, 0x30, 0x00, 0x04, 0x30, 0x30,
            0x30, 0x31, 0x1C, 0x03, 0x15 };

            // Cleared before the read loop, so at most one resend happens per call.
            boResend = false;

            try
            {
                // An open failure is logged according to the kind of exception and reported as -2.
                // Nothing is written to that port.
                port.Open();
            }
            catch (Exception e)
            {
                if (e is UnauthorizedAccessException)
                {
                    WinLog.WriteErrorLog("Scanning " + port.PortName + " - Opening Port get Access Denied exception: " + e.Message);
                }
                else if (e is System.IO.IOException)
                {
                    WinLog.WriteErrorLog("Scanning " + port.PortName + " - Opening Port get Port not exist exception: " + e.Message);
                }
                else
                {
                    WinLog.WriteErrorLog("Scanning " + port.PortName + " - Opening Port get exception: " + e.Message);
                }

                return -2;
            }

            byte[] buffer = new byte[100];
            byte currentByte = 0;
            Int32 bytesRead = 0;

            // The timeouts are set after Open and before the first Write, so the write and every
            // ReadByte wait at most these values.
            port.WriteTimeout = WriteTimeout;
            port.ReadTimeout = ReadTimeout;

            try
            {
                port.Write(ActivateIdleMode, 0, ActivateIdleMode.Length);
            }
            catch (TimeoutException Et)
            {
                WinLog.WriteErrorLog("Scanning " + port.PortName + " - write data first try timeout: " + Et.Message);
                port.Close();

                return -1;
            }

            // Collects bytes into buffer until 100 have arrived or a read times out after at least
            // one byte. A timeout before any byte triggers one resend of the frame, and a second
            // such timeout returns -1. With the default 500 ms read timeout, a silent port takes
            // roughly two read timeouts before the scan moves on.
            do
            {
                try
                {
                    currentByte = (byte)port.ReadByte();
                }
                catch (TimeoutException Er)
                {
                    if (bytesRead == 0)
                    {
                        WinLog.WriteErrorLog("Scanning " + port.PortName + " - read data first try timeout: " + Er.Message);

                        if (boResend)
                        {
                            port.Close();

                            return -1;
                        }

                        try
                        {
                            port.Write(ActivateIdleMode, 0, ActivateIdleMode.Length);
                        }
                        catch (TimeoutException)
                        {
                            WinLog.WriteErrorLog("Scanning " + port.PortName + " - write data second try timeout: " + Er.Message);
                            port.Close();
                            return -1;
                        }

                        boResend = true;

                        // continue jumps to the loop test. The test still holds because bytesRead
                        // is 0, so reading starts again after the resend.
                        continue;
                    }
                    else
                    {
                        // OK, got some bytes
                        break;
                    }

                }

                // bytesRead is at most 99 here, because the loop stops as soon as it reaches 100.
                buffer[bytesRead] = currentByte;
                ++bytesRead;

           } while (bytesRead < 100);

            WinLog.WriteInfo("Scanning " + port.PortName + " - read data: "  );

            // The whole 100-byte buffer is dumped, including the zero bytes past bytesRead.
            Utility.dumpData(buffer, buffer.Length);

            // Only the first byte decides the result; the rest of the reply is logged but not
            // parsed. The port is closed before returning 0, which leaves it free for the caller
            // to open.
            if (buffer[0].Equals((byte)0x15))
            {
                WinLog.WriteInfo("Scanning " + port.PortName + " succeed, port is: " + port.PortName);
                port.Close();

                return 0;
            }
            else
            {
                WinLog.WriteInfo("Scanning " + port.PortName + " get unrecognized result: ");
                Utility.dumpData(buffer, buffer.Length);
            }

            port.Close();
            
            return -3;

        }


    }
}

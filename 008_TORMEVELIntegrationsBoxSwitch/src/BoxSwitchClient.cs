/*
 * Finds and queries a serial device that echoes a fixed probe string: a port counts as the switch
 * when writing the probe brings the same bytes back within the wait. The constructors either scan
 * the present port names minus the exclusions and keep the first port that echoes, or accept one
 * named port after checking that it is present. GetSwitchState writes the probe, then
 * CheckResponse clears the shared _rxBytes, starts ReadResponse's chain of asynchronous reads,
 * waits, and compares the collected bytes with the probe. An echo maps to CLOSED, no echo to OPEN,
 * and a thrown exception to UNKNOWN.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using log4net;

namespace TORMEVEL.Integrations.BoxSwitch
{
    /// <summary>
    /// Both constructors pass a full message sentence as the argument, which lands in PortName;
    /// ToString puts that text before the base text.
    /// </summary>
    public class SwitchNotFoundException : Exception
    {
        public string PortName { get; set; }

        public SwitchNotFoundException(string portName)
        {
            PortName = portName;
        }

        public override string ToString()
        {
            return PortName + base.ToString();
        }
    }

    public class BoxSwitchClient
    {
        /// <summary>
        /// The probe "ATE0\r\nPING\r\n" is 12 bytes, so one read can take the whole echo, but a
        /// shorter read simply chains another.
        /// </summary>
        private const byte BlockSize = 12;
        // A read with no echo ends after this, so the next probe's read is not kept waiting behind it.
        private const int ReadTimeout = 200;
        /// <summary>
        /// Holds the detected or named port; it stays null while no switch has been found, and
        /// GetSwitchState reruns detection while it is null.
        /// </summary>
        private SerialPort _comPort;
        /// <summary>
        /// Kept so that later detection reruns apply the same filter as the constructor.
        /// </summary>
        private readonly List<string> _excludedPortNames;
        private readonly ILog _log = LogManager.GetLogger(typeof(BoxSwitchClient));
        /// <summary>
        /// Bytes collected for the current probe. Read callbacks on pool threads write them and
        /// CheckResponse reads them, so every access locks on the list.
        /// </summary>
        private readonly List<byte> _rxBytes = new List<byte>();

        public string GetComPort()
        {
            return _comPort?.PortName;
        }

        public BoxSwitchClient()
            : this(new List<string>())
        {
        }

        /// <summary>
        /// Throws only when no port is left after filtering; if the scan finds no echoing port,
        /// construction still succeeds and _comPort stays null.
        /// </summary>
        public BoxSwitchClient(List<string> portNamesToExclude)
        {
            _excludedPortNames = portNamesToExclude;
            _log.DebugFormat("Port(s) {0} will be excluded when autodetecting com port for box switch", string.Join(", ", portNamesToExclude));
            List<string> namesToScan = GetFilteredPortNames(_excludedPortNames);
            if (namesToScan.Count == 0)
            {
                throw new SwitchNotFoundException("No com port is available other than the excluded port(s) " + string.Join(", ", portNamesToExclude) + ", make sure the switch is connected properly");
            }

            AutodetectComPort(namesToScan);
        }

        /// <summary>
        /// The port is only checked for presence and is not opened here, so the first
        /// GetSwitchState write throws InvalidOperationException, opens the port and reports
        /// UNKNOWN.
        /// </summary>
        public BoxSwitchClient(string comPortName)
        {
            _excludedPortNames = new List<string>();
            if (!GetFilteredPortNames(_excludedPortNames).Contains(comPortName))
            {
                throw new SwitchNotFoundException("Com port \"" + comPortName + "\" is not available, make sure the switch is plugged in properly and the correct com port is specified");
            }

            _comPort = new SerialPort(comPortName) { ReadTimeout = ReadTimeout };
        }

        /// <summary>
        /// Closes and disposes the kept port; does nothing when no port was found.
        /// </summary>
        public void Close()
        {
            Disconnect(_comPort);
        }

        /// <summary>
        /// Example: present COM1 and COM3, excluded "COM3" and "com1": COM1 is kept because
        /// string.Equals is case-sensitive.
        /// </summary>
        private static List<string> GetFilteredPortNames(List<string> namesToExclude)
        {
            List<string> portNames = SerialPort.GetPortNames().ToList();
            // A port is dropped when an excluded entry equals its name exactly.
            portNames.RemoveAll(p => namesToExclude.Exists(e => e.Equals(p)));
            return portNames;
        }

        /// <summary>
        /// Each candidate is opened and probed in turn. The first one that echoes stays open as
        /// _comPort and ends the loop, and the others are closed and disposed.
        /// </summary>
        private void AutodetectComPort(List<string> portNames)
        {
            _log.DebugFormat("Attempting to auto-detect com port for box switch from a list of {0} candidate(s)", portNames.Count);
            // Cleared first so that a scan with no match leaves null, which GetSwitchState turns
            // into UNKNOWN.
            _comPort = null;
            foreach (string name in portNames)
            {
                SerialPort candidateComPort = new SerialPort(name) { ReadTimeout = ReadTimeout };
                if (Connect(candidateComPort))
                {
                    // OPEN (no echo) and UNKNOWN (write or read threw) both lead to the candidate
                    // being disconnected.
                    if (GetSwitchState(candidateComPort) == SwitchState.CLOSED)
                    {
                        _comPort = candidateComPort;
                        _log.InfoFormat("Switch detected @ {0}", name);
                        return;
                    }

                    _log.DebugFormat("Invalid response from {0}, either it's the wrong device or the switch isn't \"CLOSED\" (hence not responding)", candidateComPort.PortName);
                    Disconnect(candidateComPort);
                }
                else
                {
                    _log.DebugFormat("Could not connect to {0}", candidateComPort.PortName);
                }
            }
        }

        /// <summary>
        /// Returns false on null or on any open failure, and in that case the port has also been
        /// disposed.
        /// </summary>
        private bool Connect(SerialPort comPort)
        {
            if (comPort == null)
            {
                return false;
            }

            _log.DebugFormat("Connecting to {0}", comPort.PortName);
            try
            {
                if (!comPort.IsOpen)
                {
                    comPort.Open();
                }
            }
            catch (Exception)
            {
                Disconnect(comPort);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Dispose runs in finally, so it happens even when Close throws; close errors go to the
        /// console, not the log.
        /// </summary>
        private void Disconnect(SerialPort comPort)
        {
            if (comPort == null)
            {
                return;
            }

            _log.DebugFormat("Disconnecting from {0}", comPort.PortName);
            try
            {
                if (comPort.IsOpen)
                {
                    _log.DebugFormat("Closing connection to box switch @ {0}", comPort.PortName);
                    comPort.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception thrown while closing com port, {0}", ex);
            }
            finally
            {
                comPort.Dispose();
            }
        }

        /// <summary>
        /// Reruns detection with the stored exclusions whenever no port is held, and returns
        /// UNKNOWN if there is still none.
        /// </summary>
        public SwitchState GetSwitchState()
        {
            if (_comPort == null)
            {
                List<string> namesToScan = GetFilteredPortNames(_excludedPortNames);
                AutodetectComPort(namesToScan);
            }

            if (_comPort == null)
            {
                return SwitchState.UNKNOWN;
            }

            return GetSwitchState(_comPort);
        }

        public SwitchState GetSwitchState(SerialPort comPort)
        {
            SwitchState state = SwitchState.UNKNOWN;
            string token = GenerateToken();
            try
            {
                comPort.Write(token);
                // No echo within the wait counts as OPEN, not UNKNOWN.
                state = CheckResponse(comPort, token) ? SwitchState.CLOSED : SwitchState.OPEN;
            }
            catch (InvalidOperationException ex)
            {
                // A closed port (as the fixed-port constructor leaves it) is opened here; this call
                // still reports UNKNOWN and the next call probes again.
                if (!comPort.IsOpen)
                {
                    Connect(comPort);
                }
            }
            catch (Exception)
            {
            }

            return state;
        }

        /// <summary>
        /// The probe is the same on every call.
        /// </summary>
        private static string GenerateToken()
        {
            return "ATE0\r\nPING\r\n";
        }


        /// <summary>
        /// The steps are: clear the list, start the reads, wait, then check the list under the
        /// lock, whether or not the signal arrived.
        /// </summary>
        private bool CheckResponse(SerialPort comPort, string expectedAnswer)
        {
            AutoResetEvent rxWaitHandle = new AutoResetEvent(false);
            lock (_rxBytes)
            {
                _rxBytes.Clear();
            }
            ReadResponse(comPort, expectedAnswer, rxWaitHandle);
            // The wait result is ignored; the comparison below decides the outcome.
            rxWaitHandle.WaitOne(200);
            bool success;
            lock (_rxBytes)
            {
                success = IsValidAnswer(_rxBytes, expectedAnswer);
            }
            if (!success)
            {
                // Unread input is dropped on a mismatch so that leftover bytes do not join the
                // next probe's answer.
                comPort.DiscardInBuffer();
            }

            return success;
        }

        /// <summary>
        /// Compares the whole list with the probe, not a prefix. Example: after 8 bytes
        /// "ATE0\r\nPI" the result is false, and once "NG\r\n" arrives (12 bytes) it is true.
        /// </summary>
        private bool IsValidAnswer(List<byte> recAnswer, string expAnswer)
        {
            return new ASCIIEncoding().GetString(recAnswer.ToArray()).Equals(expAnswer);
        }

        /// <summary>
        /// Keeps chaining asynchronous reads of up to 12 bytes until the accumulated bytes match,
        /// then signals the wait handle, or a read times out. Reads can complete after
        /// CheckResponse has returned.
        /// </summary>
        private void ReadResponse(SerialPort comPort, string expectedAnswer, EventWaitHandle rxWaitHandle)
        {
            // All chained reads reuse one buffer; each callback copies its bytes out before it
            // starts the next read.
            byte[] buffer = new byte[BlockSize];
            // Assigned null first so that the lambda can refer to itself to chain the next read.
            Action doRead = null;
            doRead = () =>
            {
                comPort.BaseStream.BeginRead(buffer, 0, buffer.Length, ar =>
                {
                    // An IOException, InvalidOperationException or TimeoutException ends the chain
                    // without signalling, so CheckResponse falls through after its wait.
                    try
                    {
                        // EndRead can return fewer bytes than the buffer holds; only that count is
                        // copied.
                        int actualLength = comPort.BaseStream.EndRead(ar);
                        byte[] received = new byte[actualLength];
                        Buffer.BlockCopy(buffer, 0, received, 0, actualLength);
                        bool valid;
                        lock (_rxBytes)
                        {
                            _rxBytes.AddRange(received);
                            valid = IsValidAnswer(_rxBytes, expectedAnswer);
                        }

                        if (valid)
                        {
                            rxWaitHandle.Set();
                        }
                        else
                        {
                            // The next read starts only after this read's bytes have been
                            // appended, so the list keeps arrival order.
                            doRead();
                        }
                    }
                    catch (System.IO.IOException)
                    {

                    }
                    catch (InvalidOperationException)
                    {

                    }
                    catch (TimeoutException)
                    {

                    }
                }, null);
            };
            // Starts the first read and returns at once; CheckResponse does the waiting.
            doRead();
        }
    }
}

/*
 * Controls a serial scanner that reads either on its own or per trigger, depending on the shared
 * static ReadTimeout. InitializeDevice opens the port at 9600 baud. Under the lock it enters
 * service mode at 115200 baud, queries the device timeout and mode and rewrites them when they
 * differ from ReadTimeout, then saves and returns to 9600. It attaches the data handler only after
 * that. With ReadTimeout zero the static reading flag stays set and every code is delivered.
 * Otherwise TriggerRead sends a start byte and sets the flag, which a received code or a
 * background timeout clears.
 */
using TORMEVEL.Contracts;
using TORMEVEL.Integrations.Scanner.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TORMEVEL.Integrations.Scanner.Scanners
{
    public class GryphonScanner : IScanner, IDisposable
    {
        private readonly object _locker = new object();
        private ISerialPort _port;

        private static readonly byte[] OPEN_SERVICE_MODE = new byte[] { 0x24, 0x53, 0x0d }; // $S\r
        private static readonly byte[] SAVE_AND_EXIT_SERVICE_MODE = new byte[] { 0x24, 0x41, 0x72, 0x0d }; // $Ar\r
        private static readonly byte[] GET_VERSION = new byte[] { 0x24, 0x2B, 0x24, 0x21, 0x0D }; // $+$!\r
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(GryphonScanner));
        private enum OperatingMode
        {
            SerialOnline = 1,
            ObjectSense = 3
        }

        /// <summary>
        /// Shared by all instances. Zero means the device reads by itself and triggers are ignored.
        /// A positive value is the read window per trigger in seconds, up to the 255 reported by
        /// GetCapabilities.
        /// </summary>
        public static int ReadTimeout = 0;

        private byte[] _lastRecievedBytes;
        private const byte TRIGGER_READ = 0x02;
        private const byte TRIGGER_STOP_READ = 0x03;
        private static int BASE_THREAD_SLEEP = 250;
        private ILogger _logger;
        private string _portname;
        /// <summary>
        /// Static, so every instance shares one reading flag: 1 lets the data handler take incoming
        /// bytes, 0 makes it ignore them. It is changed only through Interlocked calls.
        /// </summary>
        private static int _isReading = 0;

        public bool IsReading()
        {
            return _isReading == 1 ;
        }

        /// <summary>
        /// Replaced on each trigger and cancelled when data arrives, so the pending timeout cannot
        /// clear the flag afterwards.
        /// </summary>
        private CancellationTokenSource _readTimeoutCancellation;
        private bool _isReady;

        private event EventHandler<byte[]> ReadEventOccurred;

        /// <summary>
        /// The raw bytes are the event payload, and each subscription decodes them to ASCII
        /// separately.
        /// </summary>
        public IObservable<string> WhenReadEventOccurred =>

                Observable.FromEventPattern<byte[]>(
                    h => ReadEventOccurred += h,
                    h => ReadEventOccurred -= h)
                .Select(x => Encoding.ASCII.GetString(x.EventArgs));

        public void SetLogger(ILogger logger)
        {
            _logger = logger;
        }

        public string GetPortname()
        {
            return _portname;
        }

        public void SetPortname(string portname)
        {
            _portname = portname;
        }

        public void InitializeDevice(ScannerSettings scannerSettings)
        {
            _portname = scannerSettings.Port;

            _logger?.LogDebug("Initializing device");
            if (_port == null)
            {
                if (string.IsNullOrEmpty(_portname))
                {
                    throw new InvalidOperationException("No com port set.");
                }

                _port = new RealSerialPort(
                    _portname, 9600,
                    Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.RequestToSend
                };
            }

            // An empty port name sets the static sleep to zero, which removes every
            // BASE_THREAD_SLEEP-based wait for all instances.
            if (string.IsNullOrEmpty(_port.PortName))
            {
                BASE_THREAD_SLEEP = 0;
            }

            ReadySerialPort();

            // The lock is held through the whole service-mode exchange so IsAlive, triggers and
            // the data handler cannot use the port mid-configuration. Failing to get it within one
            // second aborts initialization, leaving the port open.
            if (!GetDeviceLock())
            {
                throw new SerialPortConnectionException("Couldnt get a lock to set timeout on device");
            }
            OpenServiceMode();
            AdjustDeviceTimeoutValue();
            // With no timeout the flag is set for good, so every code the device sends by itself
            // is accepted.
            if(ReadTimeout == 0)
                System.Threading.Interlocked.Exchange(ref _isReading, 1);
            CloseServiceMode();
            // Drops replies left over from the configuration commands so they are not taken as a
            // scan.
            _port.DiscardBuffers();
            ReleaseLock();


            // The handler is attached only after configuration, so service-mode replies never
            // reach it.
            _port.DataReceived += SerialDataReceivedEventHandler;
            _isReady = true;
            _logger?.LogDebug("IsReady is set to true");
        }

        /// <summary>
        /// CurrentReadTimeoutInSeconds reports the shared static ReadTimeout, not a value read back
        /// from the device.
        /// </summary>
        public ScannerCapabilities GetCapabilities()
        {
            return new ScannerCapabilities
            {
                HasManualTrigger = true,
                MaxReadTimeoutInSeconds = 255,
                HasNonstopRead = true,
                CurrentReadTimeoutInSeconds = ReadTimeout
            };
        }

        public byte[] GetLastRecievedBytes()
        {
            return _lastRecievedBytes ?? new byte[0];
        }

        public bool HasBytes()
        {
            return _lastRecievedBytes != null && _lastRecievedBytes?.Length > 0;
        }

        public bool IsAlive()
        {
            var result = new List<byte>();

            // Returns false instead of waiting longer when another operation holds the lock for a
            // second.
            if (!GetDeviceLock())
            {
                return false;
            }

            _logger?.LogDebug("Checking if device is alive..");
            _port.DiscardBuffers();

            // Sends the version query and waits one base sleep, then drains what has arrived; a
            // reply slower than that wait is discarded by the DiscardBuffers below.
            _port.Write(GET_VERSION, 0, GET_VERSION.Length);
            Thread.Sleep(BASE_THREAD_SLEEP);

            // Keeps reading until the buffer is empty, collecting a reply that arrives in pieces
            // during the drain.
            while (_port.BytesToRead > 0)
            {
                var dataBytes = new byte[_port.BytesToRead];
                var numberOfReadBytes = _port.Read(dataBytes, 0, dataBytes.Length);
                var resultArray = new List<byte>(numberOfReadBytes);
                resultArray.AddRange(dataBytes.Take(numberOfReadBytes));
                result.AddRange(resultArray);
            }

            _port.DiscardBuffers();
            ReleaseLock();

            if (result.Count == 0)
            {
                _logger?.LogError("Got no response when asking for software version. Device dead?");
                return false;
            }

            var resultString = Encoding.ASCII.GetString(result.ToArray(), 0, result.Count);
            // Only a reply starting with this model text counts as alive; any other text is logged
            // and treated as not alive.
            if (resultString.StartsWith("Gryphon-GFS4470"))
            {
                _logger?.LogDebug("Device is alive");
                return true;
            }

            _logger?.LogError("Got response but not expected value. Device considered not alive. Return value: " + resultString);
            return false;
        }

        public bool IsReady()
        {
            return _isReady;
        }

        public void TriggerRead()
        {
            // The previous code is cleared first, so GetLastRecievedCode returns empty until new
            // data arrives, even when the trigger is then skipped.
            _lastRecievedBytes = null;

            if (ReadTimeout == 0)
            {
                _logger?.LogDebug("Read timeout is set to 0, no need to trigger");
                return;
            }

            // A trigger while a read is already pending does nothing.
            if (_isReading == 0)
            {
                if (_port == null || !_port.IsOpen)
                {
                    _logger?.LogError("Got trigger for read but port is closed");

                    throw new SerialPortConnectionException("Port is closed " + _port.PortName);
                }

                // Sets the reading flag before taking the lock. If the lock times out, the flag
                // is cleared again so later triggers are accepted.
                if (!GetLockAndSetReadingStatus())
                {
                    _logger?.LogDebug("Didnt get device lock while triggering read");
                    return;
                }

                // The lock covers only the single start byte. The flag stays set until the data
                // handler or the timeout clears it.
                _port.Write(new[] { TRIGGER_READ }, 0, 1);
                _logger?.LogDebug("Triggered read on Gryphon on port " + _port.PortName);
                ReleaseLock();

                if (ReadTimeout > 0)
                {
                    // The background wait gets this trigger's token, which the data handler
                    // cancels when a code arrives.
                    _readTimeoutCancellation = new CancellationTokenSource();
                    Task.Run(() => SetReadTimeout(_readTimeoutCancellation.Token),
                        _readTimeoutCancellation.Token);
                }
            }
        }

        private void SetReadTimeout(CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Waits the read window plus 100 ms; e.g. ReadTimeout 5 gives 5100 ms.
            Thread.Sleep(ReadTimeout * 1000 + 100);

            if (token.IsCancellationRequested)
            {
                return;
            }

            // Clears the flag only if it is still 1, which lets TriggerRead work again after a
            // read that returned no data.
            System.Threading.Interlocked.CompareExchange(ref _isReading, 0, 1);
        }

        public void StopReadMode()
        {
            if (ReadTimeout == 0)
            {
                _logger?.LogDebug("Read timeout is set to 0, no need to stop read mode");
                return;
            }

            if (!_port.IsOpen)
            {
                _logger?.LogError("Got trigger for stop read but port is closed");
                throw new SerialPortConnectionException("Port is closed " + _port.PortName);
            }

            // Unlike the trigger path, failing to get the lock here throws instead of returning
            // quietly.
            if (!GetDeviceLock())
            {
                throw new SerialPortConnectionException("Could not get exclusive lock on device to stop reading");
            }

            _port.Write(new[] { TRIGGER_STOP_READ }, 0, 1);
            _logger?.LogDebug("Triggered stop read on Gryphon on port " + _port.PortName);
            ReleaseLock();

        }

        private void ReadySerialPort()
        {
            if (!_port.IsOpen)
            {
                _logger?.LogDebug("Port is closed, attempting open " + _port.PortName);
                _port.Open();
                if (!_port.IsOpen)
                {
                    _logger?.LogError("Device cannot open port " + _port.PortName);
                    throw new SerialPortConnectionException("Cannot open port " + _port.PortName);
                }
            }

            // With a positive timeout a stop byte is sent right after the port is ready, ending
            // any read the device still has running.
            if (ReadTimeout > 0)
            {
                _port.Write(new[] { TRIGGER_STOP_READ }, 0, 1);
                _logger?.LogDebug("Triggered stop read");
            }

            Thread.Sleep(BASE_THREAD_SLEEP);
        }

        private void OpenServiceMode()
        {
            _logger?.LogDebug("Opening service mode");
            _port.Write(OPEN_SERVICE_MODE, 0, OPEN_SERVICE_MODE.Length);
            // The port speed switches to 115200 right after the service-mode command. Three base
            // sleeps (750 ms by default) then pass, and stale bytes are discarded before
            // configuration commands are sent.
            _port.BaudRate = 115200;
            Thread.Sleep(BASE_THREAD_SLEEP * 3);
            _port.DiscardBuffers();
            _logger?.LogDebug("Opened service mode");
        }

        private void CloseServiceMode()
        {
            _logger?.LogDebug("Closing service mode");
            Thread.Sleep(BASE_THREAD_SLEEP);
            // After the save command, nine base sleeps (2250 ms by default) pass before the port
            // drops back to 9600 baud.
            _port.Write(SAVE_AND_EXIT_SERVICE_MODE, 0, SAVE_AND_EXIT_SERVICE_MODE.Length);
            Thread.Sleep(BASE_THREAD_SLEEP * 9);
            _port.BaudRate = 9600;

            // If the port closed during the save, it is reopened, with a one-second wait before a
            // second attempt; the method continues after the second attempt whether or not it
            // worked.
            if (!_port.IsOpen)
            {
                _logger?.LogDebug("Port got closed by reboot! Attempting reopen");
                _port.Open();
                if (!_port.IsOpen)
                {
                    Thread.Sleep(1000);
                    _logger?.LogDebug("Port got closed by reboot! Attempting reopen again");
                    _port.Open();
                }
            }

            _port.DiscardBuffers();
            _logger?.LogDebug("Closed service mode");
        }

        private void AdjustDeviceTimeoutValue()
        {
            _logger?.LogDebug("Adjusting device timeout value");

            var readTimeoutCommand = GetByteArrayForReadTimeoutCommand();
            _port.Write(readTimeoutCommand, 0, readTimeoutCommand.Length);
            Thread.Sleep(BASE_THREAD_SLEEP);

            // -1 marks that the device gave no reply, which skips the rewrite below.
            int resultingScannerTimeout = -1;
            int resultingScannerMode = -1;

            var lastBytesToRead = _port.BytesToRead;
            if (lastBytesToRead > 0)
            {
                byte[] buf = new byte[lastBytesToRead];
                _port.Read(buf, 0, lastBytesToRead);
                // The reply is parsed as hex after removing "$>" and the carriage return; e.g.
                // "$>0A\r" gives 10 seconds. Any other text makes int.Parse throw.
                resultingScannerTimeout = int.Parse(Encoding.ASCII.GetString(buf).Replace("$>", "").Replace("\r", ""), System.Globalization.NumberStyles.HexNumber);
            }

            var readOperatingModeCommand = GetByteArrayForReadOperatingMode();
            _port.Write(readOperatingModeCommand, 0, readOperatingModeCommand.Length);
            Thread.Sleep(BASE_THREAD_SLEEP);

            lastBytesToRead = _port.BytesToRead;
            if (lastBytesToRead > 0)
            {
                byte[] buf = new byte[lastBytesToRead];
                _port.Read(buf, 0, lastBytesToRead);
                // The first run of digits in the reply is taken as the mode; e.g. a reply
                // containing 03 gives 3, object sense.
                resultingScannerMode = int.Parse(Regex.Match(Encoding.ASCII.GetString(buf), @"\d+").Value);

                //If device is not in serial mode, read timeout doesnt make sense
                if (resultingScannerMode == (int)OperatingMode.ObjectSense)
                {
                    // Object sense counts as timeout 0, so it matches a ReadTimeout of 0 and no
                    // rewrite happens.
                    resultingScannerTimeout = 0;
                }
            }

            // Writes settings only when the device value differs from ReadTimeout. A nonzero
            // timeout selects serial online mode, a zero timeout selects object sense mode.
            if (resultingScannerTimeout != -1 && resultingScannerTimeout != ReadTimeout)
            {
                // With ReadTimeout 0 this array is empty, so in effect only the mode command is
                // sent.
                var byteArrayMessage = GetByteArrayForSetTimeoutCommand(ReadTimeout);
                _port.Write(byteArrayMessage, 0, byteArrayMessage.Length);

                if (ReadTimeout > 0)
                {
                    // Change device operating mode to Serial Online
                    byte[] serialOperationModeCommand = new[] { (byte)'$', (byte)'C', (byte)'S', (byte)'N', (byte)'R', (byte)'M', (byte)'0', (byte)'1', (byte)'\r' };
                    _port.Write(serialOperationModeCommand, 0, serialOperationModeCommand.Length);
                }
                else
                {
                    // Change device operating mode to Object Sensing
                    byte[] objectSensingCommand = new[] { (byte)'$', (byte)'C', (byte)'S', (byte)'N', (byte)'R', (byte)'M', (byte)'0', (byte)'3', (byte)'\r' };
                    _port.Write(objectSensingCommand, 0, objectSensingCommand.Length);
                }
            }

            _logger?.LogDebug("Adjusting device timeout value has finished");
        }

        private void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e)
        {
            if (!_port.IsOpen)
            {
                _logger?.LogError("Got event for serial data but port is closed");
                throw new SerialPortConnectionException("Port is closed " + _port.PortName);
            }

            // Data is taken only while the flag is set; otherwise it stays in the port buffer
            // until a later read or discard.
            if (_isReading == 1 && _port.BytesToRead > 0)
            {
                if (!GetDeviceLock())
                {
                    _logger?.LogDebug("Didnt get device lock while getting a read event");
                    return;
                }

                // The count is checked again after locking, because another reader may have
                // drained the buffer while this one waited.
                var lastBytesToRead = _port.BytesToRead;
                if (lastBytesToRead == 0)
                {
                    ReleaseLock();
                    return;
                }

                // Cancelling the pending timeout keeps it from later clearing a flag set by a
                // following trigger.
                _readTimeoutCancellation?.Cancel();
                byte[] buf = new byte[lastBytesToRead];
                _port.Read(buf, 0, lastBytesToRead);
                _logger?.LogDebug("Got data. Bytes: " + BitConverter.ToString(buf) + " String: " + Encoding.ASCII.GetString(buf));
                ReleaseLock();
                // Discarding after the read drops any bytes that came in meanwhile, so one event
                // yields one code.
                _port.DiscardBuffers();

                // In triggered mode the device is told to stop and the flag is cleared, so the
                // next code needs a new TriggerRead. With timeout 0 the flag stays set.
                if (ReadTimeout != 0)
                {
                    StopReadMode();
                    System.Threading.Interlocked.CompareExchange(ref _isReading, 0, 1);
                }

                // A trailing carriage return is trimmed in place; e.g. 31 32 0D reaches
                // subscribers as "12".
                if (buf[buf.Length - 1] == 13)
                {
                    Array.Resize(ref buf, buf.Length - 1);
                }
                _lastRecievedBytes = new byte[buf.Length];
                Array.Copy(buf, 0, _lastRecievedBytes, 0, buf.Length);

                ReadEventOccurred?.Invoke(this, buf);
            }
        }

        /// <summary>
        /// Builds "$CSNET", the seconds as two uppercase hex digits, and a carriage return; e.g. 30
        /// gives "$CSNET1E\r". Zero or a negative value returns an empty array, and values above
        /// 255 give three digits.
        /// </summary>
        private byte[] GetByteArrayForSetTimeoutCommand(int seconds)
        {
            if (seconds > 0)
            {
                var result = new List<byte>();

                // Start of command
                result.AddRange(new byte[] { (byte)'$', (byte)'C', (byte)'S', (byte)'N', (byte)'E', (byte)'T' });

                // Timeout value
                var hexTimeoutValue = seconds.ToString("X2");
                byte[] timeout = Encoding.ASCII.GetBytes(hexTimeoutValue);
                result.AddRange(timeout);

                // End of command
                result.Add((byte)'\r');

                return result.ToArray();
            }
            return new byte[0];
        }
        /// <summary>
        /// Same letters as the set command but with a lowercase c, the form used here to query the
        /// current timeout.
        /// </summary>
        private byte[] GetByteArrayForReadTimeoutCommand()
        {
            byte[] readCommand = new[] { (byte)'$', (byte)'c', (byte)'S', (byte)'N', (byte)'E', (byte)'T', (byte)'\r' };
            return readCommand;
        }

        /// <summary>
        /// Queries the current operating mode with the lowercase c form, mirroring the mode
        /// commands written in AdjustDeviceTimeoutValue.
        /// </summary>
        private byte[] GetByteArrayForReadOperatingMode()
        {
            byte[] readCommand = new[] { (byte)'$', (byte)'c', (byte)'S', (byte)'N', (byte)'R', (byte)'M', (byte)'\r' };
            return readCommand;
        }

        /// <summary>
        /// Moves the flag from 0 to 1 atomically first, so of two concurrent triggers only one gets
        /// on to the lock. If the flag is already set, it returns false without touching the lock.
        /// </summary>
        private bool GetLockAndSetReadingStatus()
        {
            if (System.Threading.Interlocked.CompareExchange(ref _isReading, 1, 0) != 0)
            {
                return false;
            }
            if (Monitor.TryEnter(_locker, TimeSpan.FromSeconds(1)))
            {
                return true;
            }
            System.Threading.Interlocked.Exchange(ref _isReading, 0);
            return false;
        }

        private bool GetDeviceLock()
        {
            return Monitor.TryEnter(_locker, TimeSpan.FromSeconds(1));
        }

        private void ReleaseLock()
        {
            System.Threading.Monitor.Exit(_locker);
        }

        #region IDisposable Support

        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    try
                    {
                        _logger?.LogDebug("Disposing - Triggering stop read");
                        // A stop byte is sent before closing. Any failure, including a null port
                        // when InitializeDevice never ran, is swallowed.
                        _port.Write(new[] { TRIGGER_STOP_READ }, 0, 1);
                        _logger?.LogDebug("Disposing - Triggered stop read");
                        _logger?.LogDebug("Disposing - Closing port");
                        _port.Close();
                        _logger?.LogDebug("Disposing - Port closed");
                    }
                    catch (Exception)
                    {
                        //Disposing so no need to log stuff
                    }
                }

                // Marked disposed even when closing failed, so later calls do nothing.
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Support

        /// <summary>
        /// Switches the device to object sense through a full service-mode cycle. It takes no lock
        /// and changes neither ReadTimeout nor the reading flag.
        /// </summary>
        public void SetAutoMode()
        {
            OpenServiceMode();
            byte[] objectSensingCommand = new[] { (byte)'$', (byte)'C', (byte)'S', (byte)'N', (byte)'R', (byte)'M', (byte)'0', (byte)'3', (byte)'\r' };
            _port.Write(objectSensingCommand, 0, objectSensingCommand.Length);
            CloseServiceMode();
        }

        /// <summary>
        /// Same cycle as SetAutoMode, but it selects serial online mode, again leaving ReadTimeout
        /// and the flag as they are.
        /// </summary>
        public void SetManualMode()
        {
            OpenServiceMode();
            byte[] serialOperationModeCommand = new[] { (byte)'$', (byte)'C', (byte)'S', (byte)'N', (byte)'R', (byte)'M', (byte)'0', (byte)'1', (byte)'\r' };
            _port.Write(serialOperationModeCommand, 0, serialOperationModeCommand.Length);
            CloseServiceMode();
        }

        /// <summary>
        /// Returns an empty string when no code has been stored since the last trigger or
        /// initialization.
        /// </summary>
        public string GetLastRecievedCode()
        {
            return Encoding.ASCII.GetString(_lastRecievedBytes ?? new byte[0]);
        }
    }
}

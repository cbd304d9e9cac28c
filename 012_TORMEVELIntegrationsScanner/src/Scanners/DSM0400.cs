/*
 * Drives a serial barcode reader at 9600 baud, 8 data bits, no parity and one stop bit, with RTS
 * handshaking, and publishes each received code as a string. InitializeDevice opens the port,
 * waits briefly and subscribes the data handler. From then on, each DataReceived event reads the
 * waiting bytes under a one-second lock and strips a trailing carriage return. The handler then
 * stores the bytes and raises the private event that WhenReadEventOccurred exposes as an
 * observable.
 */
using TORMEVEL.Contracts;
using TORMEVEL.Integrations.Scanner.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.IO.Ports;
using System.Reactive.Linq;
using System.Text;
using System.Threading;

namespace TORMEVEL.Integrations.Scanner.Scanners
{
    public class DSM0400 : IScanner, IDisposable
    {
        /// <summary>
        /// Guards port reads; it is only ever taken with a one-second timeout through
        /// GetDeviceLock.
        /// </summary>
        private readonly object _locker = new object();
        private byte[] _lastRecievedBytes;
        private ISerialPort _port;

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(DSM0400));

        private static int BASE_THREAD_SLEEP = 250;

        private event EventHandler<string> ReadEventOccurred;

        /// <summary>
        /// Each subscription attaches its own handler to the private event, and disposing that
        /// subscription detaches it.
        /// </summary>
        public IObservable<string> WhenReadEventOccurred =>
                Observable.FromEventPattern<string>(
                    h => ReadEventOccurred += h,
                    h => ReadEventOccurred -= h)
                .Select(x => x.EventArgs);

        public void CloseDevice()
        {
            _port.Close();
        }

        public void Dispose()
        {
            _port?.Close();
        }

        private bool GetDeviceLock()
        {
            return Monitor.TryEnter(_locker, TimeSpan.FromSeconds(1));
        }

        private void ReleaseLock()
        {
            System.Threading.Monitor.Exit(_locker);
        }

        public void InitializeDevice(ScannerSettings scannerSettings)
        {
            Log.Debug("Initializing device");

            // An existing port is reused, and the settings port is only checked when a new port
            // must be created.
            if (_port == null)
            {
                if (string.IsNullOrEmpty(scannerSettings.Port))
                {
                    throw new InvalidOperationException("No com port set.");
                }

                _port = new RealSerialPort(
                    scannerSettings.Port, 9600,
                    Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.RequestToSend
                };
            }

            ReadySerialPort();
            _port.DataReceived += SerialDataReceivedEventHandler;
            Log.Debug("DSM0400 scanner is ready");
        }

        private void ReadySerialPort()
        {
            if (!_port.IsOpen)
            {
                Log.Debug("Port is closed, attempting open " + _port.PortName);
                _port.Open();
                if (!_port.IsOpen)
                {
                    Log.Error("Device cannot open port " + _port.PortName);
                    throw new SerialPortConnectionException("Cannot open port " + _port.PortName);
                }
            }

            // Waits 250 ms after the open check, before the handler is attached.
            Thread.Sleep(BASE_THREAD_SLEEP);
        }

        private void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e)
        {
            if (!_port.IsOpen)
            {
                Log.Error("Got event for serial data but port is closed");

                throw new SerialPortConnectionException("Port is closed " + _port.PortName);
            }

                // If another thread holds the lock for a full second, the event's bytes stay in
                // the buffer and are not reported by this call.
                if (!GetDeviceLock())
                {
                    Log.Error("Could not obtain device lock for reading " + _port.PortName);
                    return;
                }
                int nr_of_bytes = _port.BytesToRead;
                byte[] bytes_recieved = new byte[nr_of_bytes];
                _port.Read(bytes_recieved, 0, nr_of_bytes);
                // The lock covers only the read; the empty check, discard and event raise run
                // outside it.
                ReleaseLock();
                if (nr_of_bytes == 0)
                {
                    return;
                }

                Log.Debug( "Got data. Bytes: " + BitConverter.ToString(bytes_recieved) + " String: " + Encoding.ASCII.GetString(bytes_recieved));
                // Bytes that arrived after the read above are thrown away, so one event yields at
                // most one code.
                _port.DiscardBuffers();

                // A trailing carriage return (13) is dropped; e.g. bytes 41 42 0D become "AB".
                if (bytes_recieved[bytes_recieved.Length - 1] == 13)
                {
                    Array.Resize(ref bytes_recieved, bytes_recieved.Length - 1);
                }
                _lastRecievedBytes = new byte[bytes_recieved.Length];
                Array.Copy(bytes_recieved, 0, _lastRecievedBytes, 0, bytes_recieved.Length);
                var scanResult = Encoding.ASCII.GetString(_lastRecievedBytes);

                ReadEventOccurred?.Invoke(this, scanResult);
            }
    }
}

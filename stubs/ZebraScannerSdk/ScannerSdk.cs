// Stand-in for the Zebra scanner SDK: reaches a Zebra scanner over the serial port it is given and raises each scan
// as the SDK's barcode event XML (scandata with datatype, and datalabel/rawdata as space-separated hex bytes), which
// the kiosk's Zebra XmlReader parses. The scanner sends each code followed by CR; the symbology isn't known here,
// so datatype is 0. The port is read directly (not through DataReceived, which Mono never raises on Linux).
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace ZebraScannerSdk
{
    public class ScannerSdk : IDisposable
    {
        private SerialPort _port;
        private readonly List<byte> _received = new List<byte>();

        /// <summary>Raised with the event XML of each scan.</summary>
        public event Action<string> BarcodeEvent;

        public void Open(string portName)
        {
            // The read times out every half second, so the reader thread is never caught in a read when the program ends.
            _port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 500 };
            _port.Open();
            new Thread(() => Read(_port)) { IsBackground = true }.Start();
        }

        private void Read(SerialPort port)
        {
            var buffer = new byte[256];
            while (true)
            {
                int count;
                try
                {
                    count = port.BaseStream.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    return;
                }
                for (int i = 0; i < count; i++)
                {
                    if (buffer[i] != 13)
                    {
                        _received.Add(buffer[i]);
                        continue;
                    }
                    var label = _received.ToArray();
                    _received.Clear();
                    if (label.Length > 0)
                    {
                        BarcodeEvent?.Invoke(ScanXml(label));
                    }
                }
                if (count == 0)
                {
                    return;
                }
            }
        }

        private static string ScanXml(byte[] label)
        {
            var hex = string.Join(" ", label.Select(b => "0x" + b.ToString("X2")));
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><outArgs><scannerID>1</scannerID><arg-xml><scandata>"
                + "<datatype>0</datatype>"
                + "<datalabel>" + hex + "</datalabel><rawdata>" + hex + "</rawdata></scandata></arg-xml></outArgs>";
        }

        public void Dispose() => _port?.Close();
    }
}

/*
 * Reads barcodes from a Zebra scanner. InitializeDevice opens the SDK on the configured port and
 * attaches OnBarcodeEvent, which turns each event's XML into a code and raises the private event;
 * callers receive the codes through WhenReadEventOccurred.
 */
using TORMEVEL.Contracts;
using TORMEVEL.Integrations.Scanner.Interfaces;
using TORMEVEL.Integrations.Scanner.ScannerLibrary.Zebra;
using System;
using System.Reactive.Linq;
using ZebraScannerSdk;

namespace TORMEVEL.Integrations.Scanner.Scanners
{
    /// <summary>
    /// Driver for a Zebra scanner through the Zebra scanner SDK: each barcode event's XML is parsed by
    /// XmlReader and the decoded code is published.
    /// </summary>
    public class ZebraScanner : IScanner, IDisposable
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ZebraScanner));
        private readonly XmlReader _xmlReader = new XmlReader();
        private readonly CodeDecoder _codeDecoder = new CodeDecoder();
        private ScannerSdk _sdk;

        private event EventHandler<string> ReadEventOccurred;

        /// <summary>
        /// Each subscription attaches its own handler to the private event and removes it on
        /// dispose; a code scanned while nobody is subscribed is dropped.
        /// </summary>
        public IObservable<string> WhenReadEventOccurred =>
                Observable.FromEventPattern<string>(
                    h => ReadEventOccurred += h,
                    h => ReadEventOccurred -= h)
                .Select(x => x.EventArgs);

        public void InitializeDevice(ScannerSettings scannerSettings)
        {
            Log.Debug("Initializing device");
            // Checked before the SDK is created, so a missing port throws and leaves _sdk unset.
            if (string.IsNullOrEmpty(scannerSettings.Port))
            {
                throw new InvalidOperationException("No com port set.");
            }

            _sdk = new ScannerSdk();
            // The handler is attached before Open so that a scan reported as soon as the port
            // opens already reaches it.
            _sdk.BarcodeEvent += OnBarcodeEvent;
            _sdk.Open(scannerSettings.Port);
            Log.Debug("Zebra scanner is ready");
        }

        private void OnBarcodeEvent(string scanXml)
        {
            // Exceptions are caught here, so a bad event is logged with its raw XML and does not
            // propagate back into the SDK's event call.
            try
            {
                var code = _xmlReader.ReadXmlString_GetCode(scanXml, _codeDecoder);
                Log.Debug("Got code: " + code);
                ReadEventOccurred?.Invoke(this, code);
            }
            catch (Exception ex)
            {
                Log.Error("Could not read the scan event " + scanXml, ex);
            }
        }

        public void Dispose()
        {
            // Null-conditional, so disposing a scanner that was never initialized does nothing.
            _sdk?.Dispose();
        }
    }
}

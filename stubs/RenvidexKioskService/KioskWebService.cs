// Stand-in for the RENVIDEX kiosk web service, the local service that drives the kiosk's card terminal, receipt
// printers, box switch and touch display. It answers SOAP 1.1 over HTTP on 127.0.0.1:<port> at
// /KioskWebService/{PaymentWeb,AdminWeb,StatusWeb,PrinterWeb}/, keyed on the first element of the Body, for the
// operations 009 calls. The terminal approves a payment of the amount asked for unless Decline names an
// ErrorCondition; printed receipts are written as text files to the output directory, a receipt rendered with the
// template that UpdateReceiptTemplates uploaded for its target, culture and type (the template is applied to the
// <receipt> element as it arrives, contract namespace http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace RenvidexKioskService
{
    /// <summary>
    /// A listener thread queues each HTTP request to the thread pool. Answer runs Operate on the
    /// SOAP Body's first element under one lock, so the transaction table, templates and counter
    /// change one request at a time. Operate dispatches on the last URL path segment plus that
    /// element's name, and any exception becomes a fault with status 500. Payment references and
    /// printed file names share one counter: a payment with reference 000001, then a print to
    /// 000002-..., makes the next reference 000003. Each template upload clears earlier ones, so
    /// PrintReceipt uses only the latest upload.
    /// </summary>
    public class KioskWebService : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Tempuri = "http://tempuri.org/";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly XNamespace Results = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Results";
        private static readonly XNamespace Nets = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Nets";
        private static readonly XNamespace Management = "http://schemas.datacontract.org/2004/07/Kiosk.Management.System";

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly Dictionary<string, decimal> _openTransactions = new Dictionary<string, decimal>();
        private readonly Dictionary<string, string> _templates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private int _sequence;

        public int Port { get; }
        public string OutputDirectory { get; }

        /// <summary>An ErrorCondition name (Refusal, Cancel, Timeout, ...) that RequestPayment answers with; null approves.</summary>
        public string Decline { get; set; }
        public bool FailReversal { get; set; }
        public bool FailPrinting { get; set; }

        // The devices as GetLastKnown...Status reports them: all well, unless the receipt printer is set PaperEmpty.
        private const string TerminalId = "77172501", Vendor = "Nets";
        public Printer ReceiptPrinter { get; } = new Printer();
        private readonly Printer _backupPrinter = new Printer();

        public string[] LoggingParameters { get; private set; }

        public class Printer
        {
            public bool PaperEmpty;
            public DateTime LastUpdated = DateTime.Now;
        }

        public KioskWebService(int port, string outputDirectory)
        {
            Port = port;
            OutputDirectory = Path.GetFullPath(outputDirectory);
            Directory.CreateDirectory(OutputDirectory);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/KioskWebService/");
            _listener.Prefixes.Add($"http://localhost:{port}/KioskWebService/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "RENVIDEX kiosk web service" }.Start();
        }

        public void Dispose() => _listener.Close();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var service = context.Request.Url.AbsolutePath.Trim('/').Split('/').Last();
            XElement reply;
            var status = 200;
            string operation = "?";
            try
            {
                var body = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                operation = body.Name.LocalName;
                lock (_lock) reply = Operate(service, operation, body);
            }
            catch (Exception e)
            {
                status = 500;
                reply = new XElement(Soap + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", e.Message));
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {service}/{operation} -> {(status == 200 ? "ok" : "fault: " + reply.Element("faultstring").Value)}");
            var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body", reply));
            var bytes = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private XElement Operate(string service, string operation, XElement request)
        {
            string Argument(string name) => request.Element(Tempuri + name)?.Value;
            switch (service + "/" + operation)
            {
                case "PaymentWeb/RequestPayment":
                    return Reply(operation, Pay(decimal.Parse(Argument("amount"), CultureInfo.InvariantCulture)));
                case "PaymentWeb/RequestPaymentReversal":
                    return Reply(operation, Reverse(Argument("transactionToken")));
                case "AdminWeb/PerfomReconciliation":
                    Console.WriteLine($"Reconciliation: {_openTransactions.Count} transactions, {_openTransactions.Values.Sum()} in total");
                    _openTransactions.Clear();
                    return Reply(operation, CommandResult(true, "None"));
                case "AdminWeb/SetApplicationInsightsLoggingParameters":
                    LoggingParameters = new[] { Argument("instrumentationKey"), Argument("logLevel"), Argument("deviceId") };
                    return Reply(operation);
                case "AdminWeb/UpdateStatus":
                    ReceiptPrinter.LastUpdated = _backupPrinter.LastUpdated = DateTime.Now;
                    return Reply(operation, Status());
                case "StatusWeb/GetLastKnownStatus":
                    return Reply(operation, Status());
                case "StatusWeb/GetLastKnownPrinterStatus":
                    return Reply(operation, PrinterStatus());
                case "StatusWeb/GetLastKnownTerminalStatus":
                    return Reply(operation, TerminalStatus());
                case "PrinterWeb/UpdateReceiptTemplates":
                    UpdateTemplates(Argument("templateArchive"));
                    return Reply(operation);
                case "PrinterWeb/PrintReceipt":
                    PrintReceipt(request);
                    return Reply(operation);
                case "PrinterWeb/PrintTransactionReceipt":
                    if (FailPrinting)
                        return Reply(operation, "FAILED");
                    Print("TransactionReceipt", request.Element(Tempuri + "receipt").Elements().First(e => e.Name.LocalName == "Content").Value);
                    return Reply(operation, "SUCCESS");
                default:
                    throw new InvalidOperationException($"The operation {operation} is not served at {service}");
            }
        }

        private static XElement Reply(string operation, params object[] result) =>
            result.Length == 0
                ? new XElement(Tempuri + (operation + "Response"))
                : new XElement(Tempuri + (operation + "Response"), new XElement(Tempuri + (operation + "Result"), result));

        private static XElement Nil(XName name) => new XElement(name, new XAttribute(Xsi + "nil", true));

        /// <summary>The members of the Nets protocol's CommandResult, which every payment result begins with.</summary>
        private object[] CommandResult(bool success, string error) => new object[]
        {
            new XElement(Nets + "Error", error), new XElement(Nets + "Success", success), new XElement(Nets + "TerminalVendor", Vendor)
        };

        private object[] Pay(decimal amount)
        {
            if (amount <= 0)
                throw new ArgumentOutOfRangeException(nameof(amount), amount, "The amount must be positive");
            var now = DateTime.Now;
            if (Decline != null)
                return CommandResult(false, Decline).Concat(new object[]
                {
                    new XElement(Results + "Amount", amount), Nil(Results + "BankAgent"), Nil(Results + "CardInfo"),
                    new XElement(Results + "Cvm", "None"), Nil(Results + "EmvInfo"), Nil(Results + "ReferenceNumber"),
                    Nil(Results + "StoreNumber"), new XElement(Results + "TerminalId", TerminalId), new XElement(Results + "Timestamp", now),
                    Nil(Results + "TransactionReceipt"), Nil(Results + "TransactionToken")
                }).ToArray();

            var reference = (++_sequence).ToString("D6");
            var token = $"{TerminalId}-{now:yyyyMMddHHmmss}-{reference}";
            _openTransactions[token] = amount;
            var receipt = string.Join("\n", "KORTKVITTO", $"TERM.ID {TerminalId}", $"REF {reference}", "VISA ************0119",
                $"{now:yyyy-MM-dd HH:mm:ss}", $"KOP {amount.ToString("0.00", CultureInfo.InvariantCulture)}", "GODKAND");
            return CommandResult(true, "None").Concat(new object[]
            {
                new XElement(Results + "Amount", amount), new XElement(Results + "BankAgent", "NETS"),
                new XElement(Results + "CardInfo", new XElement(Results + "CardEntryMode", "Chip"),
                    new XElement(Results + "Issuer", "VISA"), new XElement(Results + "MaskedPan", "************0119")),
                new XElement(Results + "Cvm", "Pin"),
                new XElement(Results + "EmvInfo", new XElement(Results + "Aid", "A0000000031010"),
                    new XElement(Results + "ResponseCode", "00"), new XElement(Results + "Tsi", "F800"),
                    new XElement(Results + "Tvr", "0000008000")),
                new XElement(Results + "ReferenceNumber", reference), new XElement(Results + "StoreNumber", "1234"),
                new XElement(Results + "TerminalId", TerminalId), new XElement(Results + "Timestamp", now),
                new XElement(Results + "TransactionReceipt", receipt), new XElement(Results + "TransactionToken", token)
            }).ToArray();
        }

        private object[] Reverse(string token)
        {
            var known = token != null && _openTransactions.TryGetValue(token, out _);
            var success = known && !FailReversal;
            var amount = known ? _openTransactions[token] : 0m;
            if (success)
                _openTransactions.Remove(token);
            return CommandResult(success, success ? "None" : known ? "Refusal" : "NotFound").Concat(new object[]
            {
                new XElement(Results + "ReversedAmount", success ? amount : 0m),
                token == null ? Nil(Results + "TransactionId") : new XElement(Results + "TransactionId", token),
                new XElement(Results + "UtcTimestamp", DateTime.UtcNow)
            }).ToArray();
        }

        private XElement[] Status() => new[]
        {
            new XElement(Management + "BoxSwitchStatus", new XElement(Management + "LockState", "UNLOCKED"), new XElement(Management + "SwitchState", "CLOSED")),
            new XElement(Management + "KioskState", "OPEN"),
            new XElement(Management + "MonitorStatus", new XElement(Management + "Msg", "Monitor not detected"), new XElement(Management + "State", "NOT_DETECTED")),
            new XElement(Management + "PrinterStatus", PrinterStatus()),
            new XElement(Management + "SystemBootUpTime", BootUpTime()),
            new XElement(Management + "TerminalStatus", TerminalStatus()),
            new XElement(Management + "Version", typeof(KioskWebService).Assembly.GetName().Version.ToString())
        };

        private XElement[] PrinterStatus() => new[] { PrinterElement("BackupPrinter", _backupPrinter), PrinterElement("ReceiptPrinter", ReceiptPrinter) };

        private static XElement PrinterElement(string name, Printer printer) => new XElement(Management + name,
            new XElement(Management + "CoverOpen", false), new XElement(Management + "CutterError", false),
            new XElement(Management + "FatalError", false), new XElement(Management + "LastUpdated", printer.LastUpdated),
            new XElement(Management + "Offline", false), new XElement(Management + "OverTempError", false),
            new XElement(Management + "PaperEmpty", printer.PaperEmpty));

        private XElement[] TerminalStatus() => new[]
        {
            new XElement(Nets + "CardInserted", false), new XElement(Nets + "FatalError", false),
            new XElement(Nets + "Offline", false), new XElement(Nets + "ServerConnection", "ONLINE"),
            new XElement(Nets + "Vendor", Vendor)
        };

        /// <summary>The machine's boot time, from /proc/uptime where there is one.</summary>
        private static DateTime BootUpTime()
        {
            var uptime = File.Exists("/proc/uptime")
                ? double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture)
                : Environment.TickCount / 1000.0;
            return DateTime.Now.AddSeconds(-uptime);
        }

        private void UpdateTemplates(string archive)
        {
            _templates.Clear();
            if (string.IsNullOrEmpty(archive))
                return;
            using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(archive))))
                foreach (var entry in zip.Entries)
                    using (var reader = new StreamReader(entry.Open()))
                        _templates[entry.FullName.Replace('\\', '/')] = reader.ReadToEnd();
            Console.WriteLine("Receipt templates: " + string.Join(", ", _templates.Keys));
        }

        private void PrintReceipt(XElement request)
        {
            var receipt = request.Element(Tempuri + "receipt");
            var target = request.Element(Tempuri + "ReceiptTarget").Value;
            var type = request.Element(Tempuri + "ReceiptType").Value;
            var culture = receipt.Elements().FirstOrDefault(e => e.Name.LocalName == "Culture")?.Value;
            var name = $"IntermediateReceiptTemplates/{target}/{culture}/{type}.xsl";
            if (!_templates.TryGetValue(name, out var template))
                throw new IOException($"No receipt template {name}");
            if (FailPrinting)
                throw new IOException($"The {target} does not print");
            var transform = new XslCompiledTransform();
            transform.Load(XmlReader.Create(new StringReader(template)));
            var text = new StringWriter();
            transform.Transform(new XDocument(receipt).CreateReader(), null, text);
            Print($"{target}-{type}", text.ToString());
        }

        private void Print(string what, string text)
        {
            var file = Path.Combine(OutputDirectory, $"{++_sequence:D6}-{what}.txt");
            File.WriteAllText(file, text);
            Console.WriteLine($"Printed {what} to {file}");
        }
    }
}

// Stand-in for a Planet payment terminal's local 3C XML interface: each HTTP POST carries one <Request Type=..>
// document and gets one <Response Type=..> back. EftSettlementEmv Sale-Terminal pays (approved, or refused in mode
// "decline") and keeps the payment under its RequesterTransRefNum; Sale-Reversal reverses a kept payment;
// EftTerminalStatus and CheckStatus report the terminal online (offline in mode "offline"). Other types get a
// Type="Error" response.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace PlanetTerminal
{
    public class Terminal
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string[] _modes;
        private readonly ConcurrentDictionary<string, string> _payments = new ConcurrentDictionary<string, string>();
        private int _transactionNumber;

        public Terminal(int port, params string[] modes)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _modes = modes;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Close();

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 1236;
            new Terminal(port, args.Skip(1).ToArray()).Start();
            Console.WriteLine($"Planet terminal stand-in on http://127.0.0.1:{port}/ {string.Join(" ", args.Skip(1))}");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }

                string reply;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    reply = Answer(XDocument.Parse(reader.ReadToEnd()).Root).ToString(SaveOptions.DisableFormatting);
                var body = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "text/xml";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private XElement Answer(XElement request)
        {
            var type = (string)request.Attribute("Type");
            var terminalId = (string)request.Element("EmvTerminalId");
            Console.WriteLine($"{type} {(string)request.Element("EftSettlementType")} {(string)request.Attribute("RequesterTransRefNum")}");
            var response = new XElement("Response",
                new XAttribute("Type", type),
                new XAttribute("SequenceNumber", (string)request.Attribute("SequenceNumber") ?? ""),
                request.Attribute("RequesterLocationId"),
                new XAttribute("RequesterTransRefNum", (string)request.Attribute("RequesterTransRefNum") ?? ""));
            var now = DateTime.Now.ToString("yyyyMMddHHmmss");

            switch (type)
            {
                case "EftSettlementEmv":
                    var settlementType = (string)request.Element("EftSettlementType");
                    var reference = (string)request.Attribute("RequesterTransRefNum");
                    var amount = (string)request.Element("Amount");
                    string result, reason;
                    if (settlementType == "Sale-Terminal")
                    {
                        var approved = !_modes.Contains("decline");
                        result = approved ? "A" : "R";
                        reason = approved ? "Approved" : "Declined by card issuer";
                        if (approved)
                            _payments[reference] = amount;
                    }
                    else if (settlementType == "Sale-Reversal")
                    {
                        var reversed = reference != null && _payments.TryRemove(reference, out var paid);
                        result = reversed ? "A" : "R";
                        reason = reversed ? "Reversed" : "No payment with this reference";
                    }
                    else
                    {
                        result = "E";
                        reason = $"{settlementType} is not supported";
                    }
                    var transRefNum = $"{Interlocked.Increment(ref _transactionNumber):D8}";
                    // Each settlement response carries the same masked card number, VISA scheme
                    // and EMV values, and an expiry two years from today, whatever the request
                    // holds; a real terminal reports the card actually presented.
                    response.Add(
                        new XElement("EftSettlementType", settlementType),
                        new XElement("EmvTerminalId", terminalId),
                        new XElement("Amount", amount),
                        new XElement("Currency", (string)request.Element("Currency")),
                        new XElement("Result", result),
                        new XElement("ResultReason", reason),
                        new XElement("TimeStamp", now),
                        new XElement("CardNumber", "************0119"),
                        new XElement("CardExpiryDate", DateTime.Now.AddYears(2).ToString("yyMM", CultureInfo.InvariantCulture)),
                        new XElement("CardSchemeName", "VISA"),
                        new XElement("EmvApplicationId", "A0000000031010"),
                        new XElement("EmvTerminalVerifResult", "0000008000"),
                        new XElement("EmvTransactionStatusInformation", "E800"),
                        new XElement("TransRefNum", transRefNum),
                        new XElement("PrintData1", string.Join("\n", settlementType == "Sale-Reversal" ? "REVERSAL" : "PURCHASE",
                            $"TERMINAL {terminalId}", now, "VISA ************0119", $"AMOUNT {amount} {(string)request.Element("Currency")}",
                            $"REF {transRefNum}", reason.ToUpperInvariant())));
                    return response;

                case "EftTerminalStatus":
                    var offline = _modes.Contains("offline");
                    response.Add(
                        new XElement("EmvTerminalId", terminalId),
                        new XElement("EmvTerminalRefManufacturer", "P400"),
                        new XElement("StatusType", (string)request.Element("StatusType")),
                        new XElement("StatusCode", offline ? "301" : "300"),
                        new XElement("StatusMessage", offline ? "Terminal offline" : "Terminal online"),
                        new XElement("TimeStamp", now),
                        new XElement("TransOfflinePending", "0"),
                        new XElement("TransOfflineError", "0"));
                    return response;

                case "CheckStatus":
                    response.Add(
                        new XElement("EmvTerminalId", terminalId ?? ""),
                        new XElement("Result", "A"),
                        new XElement("Status", _modes.Contains("offline") ? "0" : "1"),
                        new XElement("Message", _modes.Contains("offline") ? "Terminal offline" : "Terminal online"));
                    return response;

                default:
                    response.SetAttributeValue("Type", "Error");
                    response.Add(new XElement("Message", $"Unknown request type {type}"));
                    return response;
            }
        }
    }
}

// Stand-in for a WestPay payment terminal on the sale system's TCP connection (EPAS). Each frame is a 4-byte
// big-endian length and a SaleToPOIRequest/SaleToPOIResponse XML document; a zero-length frame is a keepalive.
// It answers each request under the request's ServiceID: Login; Payment (card inserted, a cashier and a customer
// print request, the payment response, card removed); Reversal of a payment of the current batch; Reconciliation
// (a totals print request, then closes the batch); Admin; Abort of a held payment. Mode "decline" refuses every
// payment, "hold" leaves payments unanswered until the sale system aborts them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace WestPayTerminal
{
    public class Terminal
    {
        private readonly TcpListener _listener;
        private readonly string _mode;
        private readonly ConcurrentDictionary<string, decimal> _batch = new ConcurrentDictionary<string, decimal>();
        private int _transactionNumber;

        /// <summary>Port 0 picks a free port.</summary>
        public Terminal(int port, string mode = "approve")
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _mode = mode;
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Stop() => _listener.Stop();

        public static void Main(string[] args)
        {
            var terminal = new Terminal(args.Length > 0 ? int.Parse(args[0]) : 5000, args.Length > 1 ? args[1] : "approve");
            terminal.Start();
            Console.WriteLine($"WestPay terminal stand-in on 127.0.0.1:{terminal.Port} ({terminal._mode})");
            Thread.Sleep(Timeout.Infinite);
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            var held = new Dictionary<string, string>();
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var header = await Read(stream, 4);
                        var length = header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3];
                        if (length == 0)
                            continue;
                        var request = XDocument.Parse(Encoding.UTF8.GetString(await Read(stream, length))).Root;
                        foreach (var reply in Answer(request, held))
                        {
                            // The terminal's own processing time between messages.
                            await Task.Delay(50);
                            var body = Encoding.UTF8.GetBytes(reply.ToString(SaveOptions.DisableFormatting));
                            var frame = new[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length };
                            await stream.WriteAsync(frame.Concat(body).ToArray(), 0, frame.Length + body.Length);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Connection closed: {ex.Message}");
                }
            }
        }

        private static async Task<byte[]> Read(NetworkStream stream, int length)
        {
            var buffer = new byte[length];
            for (var read = 0; read < length;)
            {
                var count = await stream.ReadAsync(buffer, read, length - read);
                if (count == 0)
                    throw new System.IO.EndOfStreamException("closed by the sale system");
                read += count;
            }
            return buffer;
        }

        private IEnumerable<XElement> Answer(XElement request, Dictionary<string, string> held)
        {
            var header = request.Element("MessageHeader");
            var serviceId = (string)header?.Attribute("ServiceID");
            var category = (string)header?.Attribute("MessageCategory");
            var poiId = (string)header?.Attribute("POIID");
            var item = request.Elements().First(e => e.Name != "MessageHeader" && e.Name != "SecurityTrailer");
            Console.WriteLine($"{item.Name} {serviceId}");

            switch (item.Name.LocalName)
            {
                case "LoginRequest":
                    yield return Response(serviceId, category, poiId, new XElement("LoginResponse", Result(null)));
                    break;

                case "PaymentRequest":
                    if (_mode == "hold")
                    {
                        held[serviceId] = "PaymentResponse";
                        yield break;
                    }
                    foreach (var message in Payment(item, serviceId, category, poiId))
                        yield return message;
                    break;

                case "ReversalRequest":
                    var original = (string)item.Element("OriginalTransaction")?.Element("POITransactionID")?.Attribute("TransactionID");
                    var reversed = original != null && _batch.TryRemove(original, out var amount) ? amount : (decimal?)null;
                    yield return Response(serviceId, category, poiId, new XElement("ReversalResponse",
                        reversed == null ? null : new XAttribute("ReversedAmount", reversed),
                        Result(reversed == null ? "NotFound" : null),
                        reversed == null ? null : PoiData(NextTransactionId())));
                    break;

                case "ReconciliationRequest":
                    var total = _batch.Values.Sum();
                    var count = _batch.Count;
                    _batch.Clear();
                    yield return PrintRequest(serviceId, poiId, "CashierReceipt", null, null,
                        "RECONCILIATION", $"TERMINAL {poiId}", $"{DateTime.Now:yyyy-MM-dd HH:mm}", $"TRANSACTIONS {count}", $"TOTAL {total:0.00}");
                    yield return Response(serviceId, category, poiId, new XElement("ReconciliationResponse", Result(null)));
                    break;

                case "AdminRequest":
                    yield return Response(serviceId, category, poiId, new XElement("AdminResponse", Result(null)));
                    break;

                case "AbortRequest":
                    var reference = item.Element("MessageReference");
                    var abortedId = (string)reference?.Attribute("ServiceID");
                    if (abortedId != null && held.TryGetValue(abortedId, out var responseName))
                    {
                        held.Remove(abortedId);
                        yield return Response(abortedId, (string)reference.Attribute("MessageCategory"), poiId, new XElement(responseName, Result("Aborted")));
                    }
                    break;
            }
        }

        private IEnumerable<XElement> Payment(XElement payment, string serviceId, string category, string poiId)
        {
            var paymentType = (string)payment.Element("PaymentData")?.Attribute("PaymentType") ?? "Normal";
            var amount = (decimal?)payment.Element("PaymentTransaction")?.Element("AmountsReq")?.Attribute("RequestedAmount");
            var currency = (string)payment.Element("PaymentTransaction")?.Element("AmountsReq")?.Attribute("Currency");
            var original = (string)payment.Element("PaymentData")?.Element("OriginalTransaction")?.Element("POITransactionID")?.Attribute("TransactionID");
            if (paymentType == "Completion")
                amount = original != null && _batch.TryGetValue(original, out var reserved) ? reserved : (decimal?)null;

            var refused = _mode == "decline" || amount == null;
            var transactionId = NextTransactionId();
            var outcome = refused ? "DECLINED" : "APPROVED";
            var lines = new[] { "PURCHASE", $"TERMINAL {poiId}", $"{DateTime.Now:yyyy-MM-dd HH:mm}", "VISA", "CHIP, PIN", $"AMOUNT {amount:0.00} {currency}", $"REF {transactionId}", outcome };

            yield return Event("CardInserted", poiId);
            yield return PrintRequest(serviceId, poiId, "CashierReceipt", "476173******0119", refused ? "05" : "00", lines);
            yield return PrintRequest(serviceId, poiId, "CustomerReceipt", "************0119", refused ? "05" : "00", lines);
            if (!refused)
                _batch[transactionId] = amount.Value;
            yield return Response(serviceId, category, poiId, new XElement("PaymentResponse",
                Result(refused ? "Refusal" : null),
                PoiData(transactionId),
                refused ? null : new XElement("PaymentResult", new XAttribute("PaymentType", paymentType),
                    new XElement("AmountsResp", new XAttribute("AuthorizedAmount", amount)))));
            yield return Event("CardRemoved", poiId);
        }

        private string NextTransactionId() => $"{DateTime.UtcNow:yyyyMMdd}{Interlocked.Increment(ref _transactionNumber):D6}";

        private static XElement Header(string messageClass, string category, string type, string serviceId, string poiId) =>
            new XElement("MessageHeader",
                new XAttribute("ProtocolVersion", "1.0"),
                new XAttribute("MessageClass", messageClass),
                new XAttribute("MessageCategory", category),
                new XAttribute("MessageType", type),
                serviceId == null ? null : new XAttribute("ServiceID", serviceId),
                poiId == null ? null : new XAttribute("POIID", poiId));

        private static XElement Response(string serviceId, string category, string poiId, XElement body) =>
            new XElement("SaleToPOIResponse", Header("Service", category, "Response", serviceId, poiId), body);

        private static XElement Result(string errorCondition) =>
            new XElement("Response",
                new XAttribute("Result", errorCondition == null ? "Success" : "Failure"),
                errorCondition == null ? null : new XAttribute("ErrorCondition", errorCondition));

        private static XElement PoiData(string transactionId) =>
            new XElement("POIData", new XElement("POITransactionID",
                new XAttribute("TransactionID", transactionId),
                new XAttribute("TimeStamp", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc))));

        private static XElement Event(string name, string poiId) =>
            new XElement("SaleToPOIRequest", Header("Event", "Event", "Notification", null, poiId),
                new XElement("EventNotification",
                    new XAttribute("EventToNotify", name),
                    new XAttribute("TimeStamp", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc))));

        /// <summary>
        /// A receipt to print on the sale system; a card number is given only on receipts of a card
        /// transaction, in full-prefix form on the cashier's copy.
        /// </summary>
        private static XElement PrintRequest(string serviceId, string poiId, string documentQualifier, string maskedPan, string responseCode, params string[] lines) =>
            new XElement("SaleToPOIRequest", Header("Device", "Print", "Request", serviceId, poiId),
                new XElement("PrintRequest",
                    new XElement("PrintOutput", new XAttribute("DocumentQualifier", documentQualifier),
                        new XElement("OutputContent", lines.Select(line => new XElement("OutputText", line + "\n")))),
                    maskedPan == null ? null : new XElement("ReceiptData",
                        new XAttribute("BankAgentName", "TEST ACQUIRER"),
                        new XAttribute("AcquirerReference", "1234567"),
                        new XAttribute("TerminalId", poiId ?? ""),
                        new XElement("CardData", new XAttribute("Name", "VISA"), new XAttribute("MaskedPan", maskedPan)),
                        new XElement("EmvData", new XAttribute("ApplicationId", "A0000000031010"), new XAttribute("Tvr", "0000008000"),
                            new XAttribute("Tsi", "E800"), new XAttribute("ResponseCode", responseCode)),
                        new XElement("AuthorisationData", new XAttribute("IdMethod", "A"), new XAttribute("PosEntryMode", "C")))));
    }
}

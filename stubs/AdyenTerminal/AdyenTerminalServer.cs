// Stand-in for an Adyen payment terminal and the Adyen cloud terminal API. Listens on http://127.0.0.1:<port>/ (any
// path) for {"SaleToPOIRequest":{"MessageHeader":{..},"<Payload>":{..}}} and answers {"SaleToPOIResponse":{..}} with
// the same header as a Response:
//   PaymentRequest           -> PaymentResponse for the requested amount and currency: a new POITransactionID, a test
//                               card, and a CashierReceipt and CustomerReceipt whose OutputText lines are query strings
//                               key=..&name=..&value=.. (txdate, txtime, tid, posEntryMode, aid, ...). Approved, or
//                               Failure/Refusal when the terminal was started to decline.
//   TransactionStatusRequest -> the PaymentResponse of the payment whose ServiceID it names (repeated), else Failure.
//   ReversalRequest          -> Success once for an approved transaction it made, else Failure.
//   DiagnosisRequest         -> Success, GlobalStatus OK.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AdyenTerminal
{
    public class AdyenTerminalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly bool _decline;
        private readonly ConcurrentDictionary<string, JObject> _paymentsByServiceId = new ConcurrentDictionary<string, JObject>();
        private readonly ConcurrentDictionary<string, bool> _reversibleTransactions = new ConcurrentDictionary<string, bool>();
        private int _transactionNumber;

        public int Port { get; }

        /// <summary>Port 0 picks a free port. With decline, every payment is refused.</summary>
        public AdyenTerminalServer(int port, bool decline = false)
        {
            if (port == 0)
            {
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
            }
            Port = port;
            _decline = decline;
            // The listener serves plain HTTP and checks no request header. The terminal's local
            // API is served over HTTPS, and the cloud API refuses a request without a valid
            // X-API-Key header.
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "Adyen terminal" }.Start();
        }

        public void Dispose() => _listener.Close();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var request = (JObject)JObject.Parse(body)["SaleToPOIRequest"];
                var header = (JObject)request["MessageHeader"];
                // The SecurityTrailer is passed over rather than used to decrypt anything, so only
                // clear-text requests are understood. A real terminal's local API expects
                // encrypted messages.
                var payload = request.Properties().First(p => p.Name != "MessageHeader" && p.Name != "SecurityTrailer");
                var responseHeader = (JObject)header.DeepClone();
                responseHeader["MessageType"] = "Response";
                var response = new JObject { ["MessageHeader"] = responseHeader };
                switch (payload.Name)
                {
                    case "PaymentRequest":
                        response["PaymentResponse"] = Payment(header, (JObject)payload.Value);
                        break;
                    case "TransactionStatusRequest":
                        response["TransactionStatusResponse"] = TransactionStatus((JObject)payload.Value);
                        break;
                    case "ReversalRequest":
                        var transactionId = (string)payload.Value.SelectToken("OriginalPOITransaction.POITransactionID.TransactionID");
                        var reversed = transactionId != null && _reversibleTransactions.TryRemove(transactionId, out _);
                        response["ReversalResponse"] = new JObject { ["Response"] = Result(reversed ? "Success" : "Failure") };
                        break;
                    case "DiagnosisRequest":
                        // The answer is always OK, whatever HostDiagnosisFlag asks for. A real
                        // terminal reports its own actual state and, when asked, the host's.
                        response["DiagnosisResponse"] = new JObject { ["Response"] = Result("Success"), ["POIStatus"] = new JObject { ["GlobalStatus"] = "OK" } };
                        break;
                    default:
                        throw new InvalidOperationException("Unsupported request " + payload.Name);
                }
                Write(context, 200, new JObject { ["SaleToPOIResponse"] = response }.ToString(Formatting.None));
            }
            catch (Exception e)
            {
                Write(context, 400, e.Message);
            }
        }

        private JObject Payment(JObject header, JObject payment)
        {
            var amounts = payment.SelectToken("PaymentTransaction.AmountsReq");
            var amount = (decimal)amounts["RequestedAmount"];
            var currency = (string)amounts["Currency"];
            var now = DateTime.Now;
            var transactionId = now.ToString("yyMMddHHmmss") + Interlocked.Increment(ref _transactionNumber).ToString("D4");
            var lines = new[]
            {
                new[] { "txdate", "Date", now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                new[] { "txtime", "Time", now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) },
                new[] { "tid", "Terminal", (string)header["POIID"] },
                new[] { "pan", "Card", "**** 0014" },
                new[] { "posEntryMode", "Entry", "ICC" },
                new[] { "aid", "AID", "A0000000041010" },
                new[] { "totalAmount", "Total", currency + " " + amount.ToString("0.00", CultureInfo.InvariantCulture) },
                new[] { "approved", "Result", _decline ? "DECLINED" : "APPROVED" },
            };
            var outputText = new JArray(lines.Select(l => new JObject { ["Text"] = $"key={l[0]}&name={Uri.EscapeDataString(l[1])}&value={Uri.EscapeDataString(l[2])}" }));
            var receipts = new JArray(new[] { "CashierReceipt", "CustomerReceipt" }.Select(q =>
                new JObject { ["DocumentQualifier"] = q, ["OutputContent"] = new JObject { ["OutputText"] = outputText.DeepClone() } }));
            var response = Result(_decline ? "Failure" : "Success");
            if (_decline)
            {
                response["ErrorCondition"] = "Refusal";
                response["AdditionalResponse"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"refusalReason\":\"Refused\"}"));
            }
            var paymentResponse = new JObject
            {
                ["Response"] = response,
                ["POIData"] = new JObject { ["POITransactionID"] = new JObject { ["TransactionID"] = transactionId, ["TimeStamp"] = now.ToUniversalTime().ToString("o") } },
                ["PaymentResult"] = new JObject
                {
                    ["PaymentInstrumentData"] = new JObject
                    {
                        ["CardData"] = new JObject { ["PaymentBrand"] = "mc", ["MaskedPAN"] = "541333 **** 0014", ["SensitiveCardData"] = new JObject { ["ExpiryDate"] = "0228" } }
                    }
                },
                ["PaymentReceipt"] = receipts,
            };
            _paymentsByServiceId[(string)header["ServiceID"] ?? ""] = paymentResponse;
            if (!_decline) _reversibleTransactions[transactionId] = true;
            return paymentResponse;
        }

        private JObject TransactionStatus(JObject status)
        {
            var serviceId = (string)status.SelectToken("MessageReference.ServiceID") ?? "";
            if (!_paymentsByServiceId.TryGetValue(serviceId, out var payment))
            {
                return new JObject { ["Response"] = Result("Failure") };
            }
            return new JObject
            {
                ["Response"] = Result("Success"),
                ["RepeatedMessageResponse"] = new JObject { ["RepeatedResponseMessageBody"] = new JObject { ["PaymentResponse"] = payment } },
            };
        }

        private static JObject Result(string result) => new JObject { ["Result"] = result };

        private static void Write(HttpListenerContext context, int status, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}

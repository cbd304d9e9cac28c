// Stand-in for the FO Services order API that the kiosk places its orders with: POST api/orders/orders takes an
// order (headers Kiosk-DeviceId and Kiosk-FOServicesToken, the token it was started with) and answers 201 with the
// next check number and the order's receipt data, computed from its products and payment (12% VAT included);
// GET api/orders/getorderreceiptdata?storeId=..&userId=..&createDate=.. answers the receipt data of the order of that
// store and date. A wrong token is answered 401; in mode "fail" every order is answered 500.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FOServices
{
    public class OrderService
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _token;
        private readonly ConcurrentDictionary<string, JObject> _receipts = new ConcurrentDictionary<string, JObject>();
        private int _checkNumber = 100;

        public bool Fail { get; set; }

        public OrderService(int port, string token)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _token = token;
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5000;
            var token = args.Length > 1 ? args[1] : "token";
            new OrderService(port, token) { Fail = args.Contains("fail") }.Start();
            Console.WriteLine($"FO Services stand-in on http://127.0.0.1:{port}/ token {token} {string.Join(" ", args.Skip(2))}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }

                int status;
                JToken reply;
                try
                {
                    (status, reply) = Answer(context.Request);
                }
                catch (Exception ex)
                {
                    (status, reply) = (400, new JObject { ["Message"] = ex.Message });
                }
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} -> {status}");
                var body = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private (int, JToken) Answer(HttpListenerRequest request)
        {
            if (string.IsNullOrEmpty(request.Headers["Kiosk-DeviceId"]) || request.Headers["Kiosk-FOServicesToken"] != _token)
                return (401, new JObject { ["Message"] = "Unknown kiosk or token" });

            var path = request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            if (request.HttpMethod == "POST" && path == "/api/orders/orders")
            {
                if (Fail)
                    return (500, new JObject { ["Message"] = "The order could not be placed" });
                JObject order;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    order = JObject.Parse(reader.ReadToEnd());
                var receipt = ReceiptData(order);
                _receipts[Key((string)order["store"]?["id"], (DateTimeOffset)order["createdDate"])] = receipt;
                return (201, new JObject
                {
                    ["CheckNumber"] = Interlocked.Increment(ref _checkNumber).ToString(),
                    ["OrderReceiptData"] = receipt
                });
            }

            if (request.HttpMethod == "GET" && path == "/api/orders/getorderreceiptdata")
            {
                var key = Key(request.QueryString["storeId"], DateTimeOffset.Parse(request.QueryString["createDate"]));
                return _receipts.TryGetValue(key, out var receipt) ? (200, receipt) : (404, JValue.CreateNull());
            }

            return (404, new JObject { ["Message"] = $"No {request.HttpMethod} {path}" });
        }

        private static string Key(string storeId, DateTimeOffset createDate) => storeId + "@" + createDate.UtcTicks;

        /// <summary>
        /// A line per product (title, quantity, price in minor units of the order's currency), the total the
        /// customer paid; prices include 12% VAT.
        /// </summary>
        private static JObject ReceiptData(JObject order)
        {
            var payment = order["paymentDetails"];
            var currency = (string)payment?["currency"] ?? "SEK";
            JObject Price(decimal amount, bool multiple)
            {
                var gross = (long)Math.Round(amount * 100);
                var vat = new JObject { ["VatType"] = "12%", ["Amount"] = (long)Math.Round(gross * 12m / 112m) };
                return new JObject { ["Gross"] = gross, ["Net"] = gross - (long)vat["Amount"], ["Vat"] = multiple ? (JToken)new JArray(vat) : vat };
            }

            var lines = (order["products"] as JArray ?? new JArray()).OfType<JObject>().Select(product =>
            {
                var quantity = (int?)product["quantity"] ?? 1;
                var price = (decimal?)product["price"] ?? 0;
                return new JObject
                {
                    ["Title"] = (string)product["title"] ?? (string)product["id"],
                    ["Quantity"] = quantity,
                    ["LinePrice"] = Price(price, false),
                    ["TotalPrice"] = Price(price * quantity, true),
                    ["OrderLines"] = new JArray()
                };
            });
            return new JObject
            {
                ["CurrencyIsoCode"] = currency,
                ["CurrencyDecimalDigits"] = 2,
                ["TotalPrice"] = Price((decimal?)payment?["amount"] ?? 0, true),
                ["OrderLines"] = new JArray(lines)
            };
        }
    }
}

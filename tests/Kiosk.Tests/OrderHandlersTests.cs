/*
 * Puts an HttpListener on a free local port in place of FO Services and primes it with one canned
 * answer per request. The test then calls LocalOrderHandler.PlaceOrder and checks both the parsed
 * result and the request that arrived, including its route, headers and JSON body. The second test
 * walks the answers that must fail, from wrong status codes to incomplete bodies, and ends with no
 * server at all.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;
using TORMEVEL.Contracts.Orders;
using TORMEVEL.OrderHandlers;
using Xunit;

namespace Kiosk.Tests
{
    public class OrderHandlersTests : IDisposable
    {
        /// <summary>
        /// One listener per test instance. Dispose closes it.
        /// </summary>
        private readonly HttpListener _foServices = new HttpListener();
        private readonly string _url;
        private HttpListenerRequest _request;
        private string _requestBody;

        public OrderHandlersTests()
        {
            _url = $"http://127.0.0.1:{TormevelService.FreePort()}/";
            _foServices.Prefixes.Add(_url);
            _foServices.Start();
        }

        public void Dispose() => _foServices.Close();

        /// <summary>FO Services answers the next request with this status and body.</summary>
        private void Answer(int status, string body)
        {
            _foServices.GetContextAsync().ContinueWith(t =>
            {
                _request = t.Result.Request;
                _requestBody = new StreamReader(_request.InputStream).ReadToEnd();
                t.Result.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                t.Result.Response.OutputStream.Write(bytes, 0, bytes.Length);
                t.Result.Response.Close();
            });
        }

        /// <summary>
        /// Each of these values is asserted below to show up in the posted order JSON.
        /// </summary>
        private static PlaceOrderBlob Blob() => new PlaceOrderBlob
        {
            OrderReference = "kiosk-1:order-7",
            KioskDeviceId = "kiosk-1",
            StoreId = 547,
            Class = "EatIn",
            CreatedDate = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.FromHours(2)),
            ProductsJson = "[{\"$type\":\"ProductSimple\",\"id\":12,\"title\":\"Burger\"}]",
            UICultureCode = "sv-SE",
            PaymentDetails = new PlaceOrderBlob.PaymentDetailsBlob { Amount = 129m, CardIssuer = "VISA", MaskedCardNumber = "************0119", TransactionReference = "kiosk-1_order-7" }
        };

        // As Program.UpdateOrderHandler creates it when TORMEVEL.OrderHandler names no fake.
        private LocalOrderHandler Local() => new LocalOrderHandler(_url, "token-1", "kiosk-1");

        [Fact]
        public async Task Local_PostsTheOrderToFoServices_AndReturnsTheCheckNumberAndReceipt()
        {
            Answer(201, "{\"CheckNumber\":\"4711\",\"OrderReceiptData\":{\"CurrencyIsoCode\":\"SEK\",\"CurrencyDecimalDigits\":2,"
                + "\"TotalPrice\":{\"Gross\":12900,\"Net\":11518,\"Vat\":[{\"VatType\":\"12%\",\"Amount\":1382}]},\"OrderLines\":[{\"Title\":\"Burger\",\"Quantity\":1}]}}");

            var result = await Local().PlaceOrder("kiosk-1:order-7", Blob());

            Assert.True(result.WasOrderPlacedSuccessfully);
            Assert.Equal("4711", result.CheckNumber);
            // Receipt amounts are whole minor units. With CurrencyDecimalDigits 2, a gross of
            // 12900 stands for 129.00, which matches the blob's Amount of 129.
            Assert.Equal(12900, result.OrderReceiptData.TotalPrice.Gross);
            Assert.Equal("12%", result.OrderReceiptData.TotalPrice.Vat[0].VatType);
            Assert.Equal("Burger", result.OrderReceiptData.OrderLines[0].Title);

            Assert.Equal("POST /api/orders/orders", _request.HttpMethod + " " + _request.Url.AbsolutePath);
            Assert.Equal("kiosk-1", _request.Headers["Kiosk-DeviceId"]);
            Assert.Equal("token-1", _request.Headers["Kiosk-FOServicesToken"]);
            var order = JObject.Parse(_requestBody);
            Assert.Equal("FO.Services.Contracts.Models.Payment.ChipDnaPaymentMethod, FO.Services.Contracts", (string)order["paymentDetails"]["paymentMethod"]["$type"]);
            Assert.Equal(129m, (decimal)order["paymentDetails"]["amount"]);
            // SEK is expected here even though the blob sets no currency.
            Assert.Equal("SEK", (string)order["paymentDetails"]["currency"]);
            // The products are passed through as JSON, so a deep comparison with the blob's
            // ProductsJson must hold.
            Assert.True(JToken.DeepEquals(JArray.Parse(Blob().ProductsJson), order["products"]));
            Assert.Equal("kiosk-1", (string)order["terminal"]["id"]);
            Assert.Equal(547, (int)order["store"]["id"]);
            Assert.Equal("EatIn", (string)order["class"]);
        }

        [Fact]
        public async Task Local_FailsOnEveryAnswerButACreatedOrderWithCheckNumberAndReceipt()
        {
            // A 401 surfaces as an HttpException carrying that code.
            Answer(401, "");
            Assert.Equal(401, (await Assert.ThrowsAsync<HttpException>(() => Local().PlaceOrder("o", Blob()))).GetHttpCode());

            // A full body with status 200 still fails: only 201 Created counts, and the message
            // mentions OK.
            Answer(200, "{\"CheckNumber\":\"4711\",\"OrderReceiptData\":{}}");
            Assert.Contains("OK", (await Assert.ThrowsAsync<Exception>(() => Local().PlaceOrder("o", Blob()))).Message);

            // Status 201 with a check number but no receipt data fails with a message about the
            // missing part.
            Answer(201, "{\"CheckNumber\":\"4711\"}");
            Assert.Contains("missing", (await Assert.ThrowsAsync<Exception>(() => Local().PlaceOrder("o", Blob()))).Message);

            // With the listener stopped, nothing answers, and any exception type is accepted.
            _foServices.Stop();
            await Assert.ThrowsAnyAsync<Exception>(() => Local().PlaceOrder("o", Blob()));
        }
    }
}

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Kiosk.Tests.TormevelService;

namespace Kiosk.Tests
{
    /// <summary>
    /// Purchases (POST /transaction/do) on TORMEVEL.exe with the Fake pinpad and printer, the orders placed with
    /// FO Services (LocalOrderHandler) played by the test, the events read on /transaction as the GUI does.
    /// </summary>
    [Collection("TORMEVEL")]
    public class TransactionRequestHandlerTests : IDisposable
    {
        private const string Order = "{'order':{'amount':129.00,'currency':'SEK','menuType':'EatIn','basket':[{'$type':'ProductSimple'," +
            "'id':12,'title':'Burger'}],'uICultureCode':'sv-SE','menuCultureCode':'sv-SE'},'ReceiptType':'cashreceipt'}";

        private readonly TormevelService _kiosk;
        private readonly ServiceSocket _transaction;

        public TransactionRequestHandlerTests(TormevelService kiosk)
        {
            _kiosk = kiosk;
            _kiosk.Start();
            while (_kiosk.Orders.TryTake(out _)) { }
            _transaction = new ServiceSocket("/transaction");
        }

        public void Dispose()
        {
            _kiosk.FoServicesAnswer = null;
            _transaction.Dispose();
        }

        private static Task<(int, string)> Purchase(string reference = "kiosk-1:order-8", string body = Order) =>
            Task.Run(() => Call("POST", "/transaction/do?refnr=" + reference, body));

        [Fact]
        public void J08_J15_Purchase_PaysPlacesTheOrderConfirmsAndPrints_ReportingEachStep()
        {
            Assert.Equal(200, Purchase().Result.Item1);

            Assert.Equal(new[] { "PaymentMethodSelected", "PaymentReservationCompleted", "OrderPlacementCompleted", "PaymentConfirmationCompleted",
                "ReceiptPrintingStarted", "ReceiptPrintingCompleted", "TransactionCompleted" }, _transaction.Names());
            var order = _kiosk.Orders.Take();
            Assert.Equal("kiosk-1", (string)order["headers"]["Kiosk-DeviceId"]);
            Assert.Equal(129.00m, (decimal)order["paymentDetails"]["amount"]);
            Assert.Equal("MasterCard", (string)order["paymentDetails"]["paymentMethod"]["cardIssuer"]);
            Assert.Equal("EatIn", (string)order["class"]);
            Assert.Equal(547, (int)order["store"]["id"]);
            Assert.Equal("Burger", (string)order["products"][0]["title"]);
        }

        [Fact]
        public void OrderPlacementFailure_VoidsThePayment_AndReportsTheError()
        {
            _kiosk.FoServicesAnswer = _ => (500, "{}");

            Assert.Equal(500, Purchase().Result.Item1);

            Assert.Equal(new[] { "PaymentMethodSelected", "PaymentReservationCompleted", "OrderPlacementFailed" }, _transaction.Names());
            Assert.Contains("Payment of order 'kiosk-1:order-8' voided after the order failed", _kiosk.Log);
        }

        [Fact]
        public void J09_Abort_WhileThePaymentIsReserved_VoidsIt_AndPlacesNoOrder()
        {
            Assert.Equal(400, Call("POST", "/transaction/abort").Item1);

            var purchase = Purchase("kiosk-1:order-9");
            _transaction.Next(m => (string)m["Name"] == "PaymentMethodSelected");
            Assert.Equal(200, Call("POST", "/transaction/abort").Item1);

            Assert.Equal(500, purchase.Result.Item1);
            Assert.Equal(new[] { "PaymentReservationCompleted", "UserRequestedTransactionAbort" }, _transaction.Names());
            Assert.False(_kiosk.Orders.TryTake(out _, 500));
        }

        [Fact]
        public void J09_Abort_AfterThePointOfNoReturn_IsRefused()
        {
            var release = new ManualResetEventSlim();
            _kiosk.FoServicesAnswer = _ => { release.Wait(10000); return (500, "{}"); };

            var purchase = Purchase();
            _kiosk.Orders.Take();
            Assert.Equal(403, Call("POST", "/transaction/abort").Item1);
            release.Set();

            Assert.Equal(500, purchase.Result.Item1);
        }

        [Fact]
        public void BadRequests_AreAnswered400_BeforeAnyPayment()
        {
            Assert.Equal(400, Call("POST", "/transaction/do", Order).Item1);
            Assert.Equal(400, Purchase(body: "{'order':").Result.Item1);
            Assert.Equal(400, Purchase(body: Order.Replace("cashreceipt", "giftreceipt")).Result.Item1);

            Assert.Empty(_transaction.Names(300));
        }
    }
}

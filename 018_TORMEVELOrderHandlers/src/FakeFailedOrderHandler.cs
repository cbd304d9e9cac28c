/*
 * Stands in for an order backend that always declines. Each PlaceOrder call completes at once with
 * a result marked unsuccessful, no check number, and a receipt that carries only the currency
 * settings. Receipt lookups return an empty receipt.
 */
using System.Threading.Tasks;
using TORMEVEL.Contracts.Orders;
using ZALDAFEN.Services.Contracts;
using ZALDAFEN.Services.Contracts.Models.Products;
using log4net;

namespace TORMEVEL.OrderHandlers
{
    public class FakeFailedOrderHandler : IOrderHandler
    {
        public async Task<Services.Core.Order.Receipts.OrderReceiptData> GetOrderReceiptDataAsync(System.DateTimeOffset createDate, int storeId, string userId)
        {
            return new Services.Core.Order.Receipts.OrderReceiptData();
        }

        public Task<PlaceOrderResult> PlaceOrder(string orderNumber, PlaceOrderBlob placeOrderBlob)
        {
            // OrderLines and TotalPrice stay null here, so code that reads this receipt must
            // handle null rather than expect an empty array.
            var operationResult = new PlaceOrderResult()
            {
                CheckNumber = null,
                WasOrderPlacedSuccessfully = false,
                OrderReceiptData = new Services.Core.Order.Receipts.OrderReceiptData
                {
                    CurrencyDecimalDigits = 2,
                    CurrencyIsoCode = "SEK",
                    OrderLines = null,
                    TotalPrice = null
                }
            };
            return Task.FromResult(operationResult);
        }
    }
}

/*
 * Simulates an order backend in memory, with no network call. PlaceOrder counts its calls in
 * instance state and throws on every third one. Otherwise it returns a successful result with a
 * sequential check number and a fixed one-line receipt in SEK; the order number and blob passed in
 * are not read. Receipt lookups return an empty receipt whatever the arguments.
 */
using System;
using System.Threading.Tasks;
using TORMEVEL.Contracts.Orders;
using ZALDAFEN.Services.Contracts;
using ZALDAFEN.Services.Contracts.Models.Products;
using log4net;

namespace TORMEVEL.OrderHandlers
{
    public class FakeOrderHandler : IOrderHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeOrderHandler));
        /// <summary>
        /// Random.Next treats its upper bound as exclusive, so the first check number falls between
        /// 1000 and 4999; it advances only on successful calls.
        /// </summary>
        private int _lastOrderNumber = new Random().Next(1000, 5000);
        private int _orderCounter;
        
        public async Task<Services.Core.Order.Receipts.OrderReceiptData> GetOrderReceiptDataAsync(DateTimeOffset createDate, int storeId, string userId)
        {
            return new Services.Core.Order.Receipts.OrderReceiptData();
        }

        public Task<PlaceOrderResult> PlaceOrder(string orderNumber, PlaceOrderBlob placeOrderBlob)
        {
            _orderCounter++;
            Log.Debug($@"Fake order handler is placing order number: {_orderCounter}");
            // Calls 3, 6, 9 and so on throw before a check number is taken. For example, starting
            // at 1234, calls 1 and 2 return "1234" and "1235", call 3 throws, and call 4 returns
            // "1236".
            if (_orderCounter % 3 == 0)
            {
                Log.Debug($@"Failing order on purpose");
                // PlaceOrder is not async, so this exception reaches the caller at the call site
                // itself rather than as a faulted task.
                throw new TaskCanceledException("Fake order handler failed to place order");
            }

            var operationResult = new PlaceOrderResult
            {
                CheckNumber = (_lastOrderNumber++).ToString(),
                WasOrderPlacedSuccessfully = true,
                OrderReceiptData = new Services.Core.Order.Receipts.OrderReceiptData
                {
                    CurrencyDecimalDigits = 2,
                    CurrencyIsoCode = "SEK",
                    OrderLines = new[]
                    {
                        new Services.Core.Order.Receipts.OrderReceiptOrderLine
                        {
                            // The line price splits 10 gross into 8 net plus 2 VAT, and these
                            // figures are the same for every order.
                            LinePrice = new Services.Core.Order.Receipts.OrderReceiptOrderLinePrice
                            {
                                Gross = 10,
                                Net = 8,
                                Vat = new Services.Core.Order.Receipts.OrderReceiptVat
                                {
                                    Amount = 2,
                                    VatType = "20%"
                                }
                            },
                            Quantity = 1,
                            Title = "Fake Item",
                            TotalPrice = new Services.Core.Order.Receipts.OrderReceiptMultipleOrderLinePrice
                            {
                                Gross = 10,
                                Net = 8,
                                Vat = new[]
                                {
                                    new Services.Core.Order.Receipts.OrderReceiptVat
                                    {
                                        Amount = 2,
                                        VatType = "20%"
                                    }
                                }
                            },
                            OrderLines = Array.Empty<Services.Core.Order.Receipts.OrderReceiptOrderLine>()
                        }
                    },
                    TotalPrice = new Services.Core.Order.Receipts.OrderReceiptMultipleOrderLinePrice
                    {
                        Gross = 20,
                        Net = 16,
                        Vat = new[]
                        {
                            new Services.Core.Order.Receipts.OrderReceiptVat
                            {
                                // Order totals are fixed at 20 gross, 16 net and 4 VAT,
                                // independent of the single line above and of the blob.
                                Amount = 4,
                                VatType = "20%"
                            }
                        }
                    },
                }
            };
            return Task.FromResult(operationResult);
        }
    }
}

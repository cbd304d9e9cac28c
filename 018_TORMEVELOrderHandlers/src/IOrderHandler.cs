/*
 * Defines the contract shared by the fake and HTTP-backed handlers: place an order from a blob,
 * and fetch receipt data by creation time, store and user.
 */
using System;
using System.Threading.Tasks;
using TORMEVEL.Contracts.Orders;

namespace TORMEVEL.OrderHandlers
{
    public interface IOrderHandler
    {
        Task<PlaceOrderResult> PlaceOrder(string orderNumber, PlaceOrderBlob placeOrderBlob);
        
        Task<Services.Core.Order.Receipts.OrderReceiptData> GetOrderReceiptDataAsync(DateTimeOffset createDate, int storeId, string userId);
    }
}

/*
 * Describes a place-order request: an order with amount, currency, menu type, culture codes and a
 * basket of IMenuItem entries, plus a receipt type. The lowercase names are written as they stand
 * by default JSON serialization.
 */
using System.Web;
using ZALDAFEN.Services.Contracts;
using ZALDAFEN.Services.Contracts.Models.Products;

namespace TORMEVEL.OrderHandlers
{
    public class PlaceOrderRequest
    {
        public PlaceOrderOrder order { get; set; }
        public string ReceiptType { get; set; }

        public class PlaceOrderOrder
        {
            public decimal amount { get; set; }
            public string currency { get; set; }
            public string menuType { get; set; }
            public IMenuItem[] basket { get; set; }
            public string uICultureCode { get; set; }
            public string menuCultureCode { get; set; }
        }
    }
}

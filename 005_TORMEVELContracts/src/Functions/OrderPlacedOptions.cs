/*
 * Holds an order's number, check number, receipt data and success flag, together with the constant
 * method name OrderPlaced.
 */
using ZALDAFEN.Services.Core.Order.Receipts;

namespace TORMEVEL.Contracts.Functions
{
    public class OrderPlacedOptions
    {
        public const string OrderPlacedDeviceMethodName = "OrderPlaced";

        public string OrderNumber { get; set; }
        public string CheckNumber { get; set; }
        public OrderReceiptData OrderReceipt { get; set; }
        public bool WasOrderPlacementSuccessful { get; set; }
    }
}

/*
 * Carries the outcome of placing an order: a success flag, check number, completion time and the
 * receipt data the handlers return.
 */
using System;

namespace TORMEVEL.OrderHandlers
{
    public class PlaceOrderResult
    {
        public bool WasOrderPlacedSuccessfully { get; set; }
        
        public string CheckNumber { get; set; }
        public DateTime OrderCompleted { get; set; }
        public Services.Core.Order.Receipts.OrderReceiptData OrderReceiptData { get; set; }
    }
}

using System;
using TORMEVEL.OrderHandlers;
using TORMEVEL.PaymentHandlers;

namespace TORMEVEL.PrintingHandlers
{
    /// <summary>
    /// A receipt printer: prints the order receipt of a purchase on the kiosk's or the restaurant's printer, and the
    /// card terminal's transaction receipt.
    /// </summary>
    public interface IPrintingHandler : IDisposable
    {
        PrintResult PrintReceipt(PlaceOrderRequest placeOrderRequest, PlaceOrderResult placeOrderResult,
            PaymentReservationResult paymentResult, PrintingTarget target, string receiptType);

        PrintResult PrintTransactionReceipt(PaymentReservationResult paymentResult);
    }
}

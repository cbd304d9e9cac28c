/*
 * Defines a single contract for printing a placed order, given the order reference, the kiosk and
 * restaurant printers, the order request and result, the payment reservation and a receipt type.
 */
using TORMEVEL.PaymentHandlers;
using TORMEVEL.PrintingHandlers;
using TORMEVEL.TransactionConnector;


namespace TORMEVEL.PrintingPolicies
{
    public interface IPrintingPolicy
    {
        /// <summary>
        /// Returns void, so callers get no printing outcome from this call.
        /// </summary>
        void ProcessPrinting(
            string orderReference,
            IPrintingHandler kioskPrintingHandler,
            IPrintingHandler restaurantPrintingHandler,
            OrderHandlers.PlaceOrderRequest placeOrderRequest,
            OrderHandlers.PlaceOrderResult placeOrderResult,
            PaymentReservationResult paymentResult,
            string receiptType,
            TransactionSocketConnector transactionSocketConnector
        );
    }
}

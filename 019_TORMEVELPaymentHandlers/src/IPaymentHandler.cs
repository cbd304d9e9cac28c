/*
 * Defines a disposable asynchronous payment handler that reserves a payment from request data,
 * confirms it, or voids a transaction by token.
 */
namespace TORMEVEL.PaymentHandlers
{
    using System;
    using System.Threading.Tasks;

    public interface IPaymentHandler : IDisposable
    {
        Task<PaymentReservationResult> ReservePayment(PaymentRequestData paymentRequest);

        Task ConfirmPayment();
        Task VoidPayment(string transactionToken, string paymentAuthDateTime = null, decimal amount = default(decimal));
    }
}

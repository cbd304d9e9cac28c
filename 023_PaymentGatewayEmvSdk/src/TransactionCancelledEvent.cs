/*
 * Declares a parameterless void callback, the same shape as the controller's TransactionCancelled
 * handler.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void TransactionCanceledDelegate();
}

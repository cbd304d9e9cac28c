/*
 * Declares a parameterless void callback, the same shape as the controller's AmountRejected
 * handler.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void AmountRejectedDelegate();
}

/*
 * Declares a parameterless void callback, the same shape as the controller's EmvFallBackToMsr
 * handler.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void EmvFallBackToMsrDelegate();
}

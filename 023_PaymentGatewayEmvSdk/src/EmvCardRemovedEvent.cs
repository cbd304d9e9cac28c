/*
 * Declares a parameterless void callback, the same shape as the controller's EmvCardRemoved
 * handler.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void EmvCardRemovedDelegate();
}

/*
 * Declares a parameterless void callback, the same shape as the controller's EmvCardInserted
 * handler.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void EmvCardInsertedDelegate();
}

/*
 * Declares a one-string void callback, the same shape as the controller's
 * VoidTransactionRequested.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void VoidTransactionDelegate(string voidReason);
}

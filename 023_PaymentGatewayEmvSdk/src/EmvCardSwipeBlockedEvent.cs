/*
 * Declares a parameterless void callback, the same shape as the controller's EmvCardSwipeBlocked
 * handler.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void EmvCardSwipeBlockedDelegate();
}

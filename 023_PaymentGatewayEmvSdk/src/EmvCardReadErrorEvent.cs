/*
 * Declares a void callback taking one int, the same shape as the controller's EmvCardReadError.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void EmvCardReadErrorDelegate(int numberOfRetriesBeforeSwipeAllowed);
}

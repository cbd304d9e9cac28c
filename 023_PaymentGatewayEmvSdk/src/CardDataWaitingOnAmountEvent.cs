/*
 * Declares a parameterless void callback, the same shape as the controller's CardWaitingOnAmount
 * handler.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void CardDataWaitingOnAmountDelegate();
}

/*
 * Declares a one-string void callback, the same shape as the controller's SignatureCaptured
 * handler.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void SignatureCapturedDelegate(string signature);
}

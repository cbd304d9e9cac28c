/*
 * Declares a two-string void callback, the same shape as the controller's
 * UnencryptedNfcMsdAuthRequested.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void UnencryptedNfcMsdAuthDelegate(string unencryptedTrack1, string unencryptedTrack2);
}

/*
 * Declares a three-string void callback, the same shape as the controller's
 * UnencryptedSwipedAuthRequested.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void UnencryptedSwipedAuthDelegate(string unencryptedTrack1, string unencryptedTrack2, string EntryMode);
}

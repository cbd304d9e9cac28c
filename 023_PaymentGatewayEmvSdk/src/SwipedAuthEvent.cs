/*
 * Declares a six-string void callback, the same shape as the controller's SwipedAuthRequested.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void SwipedAuthDelegate(string encryptedTrack1, string encryptedTrack2, string encryptedKsn, string maskedTrack1, string maskedTrack2, string EntryMode);
}

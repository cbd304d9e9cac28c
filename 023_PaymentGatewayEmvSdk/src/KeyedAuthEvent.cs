/*
 * Declares a five-string void callback, the same shape as the controller's KeyedAuthRequested.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void KeyedAuthDelegate(string encryptedTrack1, string encryptedTrack2, string encryptedKsn, string maskedTrack1, string maskedTrack2);
}

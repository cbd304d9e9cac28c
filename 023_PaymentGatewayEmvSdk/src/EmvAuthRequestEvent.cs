/*
 * Declares a six-string void callback in the same parameter order as the controller's
 * EmvAuthRequested.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void EmvAuthRequestDelegate(string encryptedTrack2, string encryptedKsn, string verificationMethod, string txtEntryMode, string emvTags, string pinBlockWKsn);
}

/*
 * Declares a six-string void callback, the same shape as the controller's
 * EmvUnencryptedAuthRequested.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void EmvUnencryptedAuthRequestDelegate(string track1, string track2, string verificationMethod, string txtEntryMode, string emvTags, string pinBlockWKsn);
}

/*
 * Declares a void callback of two strings plus an optional third, matching
 * UnencryptedKeyedAuthRequested.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void UnencryptedKeyedAuthDelegate(string unencryptedCCNumber, string ccExp, string cvv = "");
}

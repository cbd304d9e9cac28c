/*
 * Declares a four-string void callback in the same parameter order as the controller's
 * EmvCardRead.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void EmvCardReadDelegate(string maskedCCNumber, string ccExp, string firstName, string lastName);
}

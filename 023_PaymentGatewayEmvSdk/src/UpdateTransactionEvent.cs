/*
 * Declares a void callback with two optional strings, matching UpdateTransactionRequested in the
 * controller.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void UpdateTransactionDelegate(string emvConfirmTags = "", string signature = "");
}

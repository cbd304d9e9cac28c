/*
 * Declares a parameterless void callback, the same shape as
 * TransactionApprovedByChipPostAuthRequest in the controller.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void TransactionApprovedByChipAfterAuthDelegate();
}

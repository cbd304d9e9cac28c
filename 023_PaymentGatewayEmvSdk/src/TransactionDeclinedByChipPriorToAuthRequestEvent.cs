/*
 * Declares a parameterless void callback, the same shape as
 * TransactionDeclinedByChipPriorToAuthRequest in the controller.
 */
namespace PaymentGateway.EmvSdk
{
    public delegate void TransactionDeclinedByChipBeforeAuthDelegate();
}

/*
 * IPaymentTransactionEventEntry declares no members, so implementing it needs no code.
 */
namespace ZALDAFEN.Services.Contracts.Models.Payments.Transactions
{
    public interface IPaymentTransactionEventEntry
    {
    }
}

/*
 * Contract for saving payment transaction event entries and reading them back.
 */
using ZALDAFEN.Services.Contracts.Models.Payments.Transactions;
using System.Threading.Tasks;

namespace ZALDAFEN.Services.Data.Oracle.GiftAndLoyalty.Payments.Repositories
{
    public interface IPaymentTransactionEventEntryRepository
    {
        Task CreateAsync(IPaymentTransactionEventEntry transactionEventEntry);

        /// <summary>
        /// Matches on both user id and transaction id, and returns an array of entries.
        /// </summary>
        Task<IPaymentTransactionEventEntry[]> FindByUserIdAndTransactionID(string userId, string transactionId);
    }
}

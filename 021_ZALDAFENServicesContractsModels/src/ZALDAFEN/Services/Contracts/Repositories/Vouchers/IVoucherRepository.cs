/*
 * Contract for persisting vouchers: creation returns a string, lookup is by voucher id, and update
 * and delete take the whole model.
 */
using ZALDAFEN.Services.Contracts.Models.Vouchers;
using System.Threading.Tasks;

namespace ZALDAFEN.Services.Contracts.Repositories.Vouchers
{
    public interface IVoucherRepository
    {
        Task<string> CreateAsync(BaseVoucher voucher);

        Task UpdateAsync(BaseVoucher voucher);

        Task<BaseVoucher> FindByIdAsync(string voucherId);

        Task DeleteAsync(BaseVoucher voucher);
    }
}

/*
 * Contract for recording which vouchers each user holds, queried by user id or by voucher id.
 */
using ZALDAFEN.Services.Contracts.Models.Users;
using ZALDAFEN.Services.Contracts.Models.Vouchers;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZALDAFEN.Services.Contracts.Repositories.Vouchers
{
    public interface IUserVoucherRepository
    {
        Task<bool> HasUserVoucherAsync(string userId, string voucherId);

        Task<IList<string>> GetVouchersAsync(string userId);

        Task<IList<string>> GetUsersWithVoucherAsync(string voucherId);

        /// <summary>
        /// Adding takes the whole user and voucher models, while removal and the queries take ids
        /// only.
        /// </summary>
        Task AddVoucherToUserAsync(UserInfo user, BaseVoucher voucher);

        Task RemoveVoucherFromUserAsync(string userId, string voucherId);
    }
}

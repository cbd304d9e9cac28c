/*
 * IVoucher declares no members, so implementing it needs no code.
 */
namespace ZALDAFEN.Services.Contracts.Models.Vouchers
{
    public interface IVoucher
    {
    }
}

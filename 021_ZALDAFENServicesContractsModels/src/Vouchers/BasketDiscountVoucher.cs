/*
 * Voucher that adds a decimal discount percent to the base fields.
 */
namespace ZALDAFEN.Services.Contracts.Models.Vouchers
{
    public class BasketDiscountVoucher : BaseVoucher
    {
        public decimal DiscountPercent { get; set; }
    }
}

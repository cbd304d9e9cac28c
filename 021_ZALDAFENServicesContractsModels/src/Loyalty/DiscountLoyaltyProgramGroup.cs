/*
 * Loyalty program group variant that adds a basket discount on top of the base group data.
 */
namespace ZALDAFEN.Services.Contracts.Models.Loyalty
{
	public class DiscountLoyaltyProgramGroup : LoyaltyProgramGroup
	{
		/// <summary>
		/// Discount details.
		/// </summary>
		public DiscountDetails Discount { get; set; }

		public DiscountLoyaltyProgramGroup() : base()
		{
		}
	}
}

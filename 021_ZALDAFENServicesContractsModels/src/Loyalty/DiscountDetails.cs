namespace ZALDAFEN.Services.Contracts.Models.Loyalty
{
	/// <summary>
	/// Discount details.
	/// </summary>
	public class DiscountDetails
	{
		/// <summary>
		/// Discount percentage to be reduced from the total basket, on top of the price.
		/// </summary>
		public int DiscountPercentage { get; set; }
	}
}

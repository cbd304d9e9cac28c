/*
 * A delivery charge amount together with the currency it is in.
 */
using ZALDAFEN.Services.Contracts.Models.Menus;

namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	public class DeliveryFee
	{
		public decimal Price { get; set; }


		public Currency Currency { get; set; }
	}
}

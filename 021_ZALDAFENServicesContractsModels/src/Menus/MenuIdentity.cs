/*
 * Identifies a menu by store id, order class and culture; Menu extends it with the content.
 */
using ZALDAFEN.Services.Contracts.Models.Orders;

namespace ZALDAFEN.Services.Contracts.Models.Menus
{
	public class MenuIdentity : IMenu
	{
		public int StoreId { get; set; }

		public OrderClass OrderClass { get; set; }

		public Culture Culture { get; set; }

		public MenuIdentity() { }

		public MenuIdentity(int storeId, OrderClass orderClass, Culture culture)
		{
			this.StoreId = storeId;

			this.OrderClass = orderClass;
			this.Culture = culture;
		}

		/// <summary>
		/// Culture is a struct, so reading Code cannot throw here; a default Culture just prints an
		/// empty code segment.
		/// </summary>
		public override string ToString() => $"{this.GetType().Name} [{this.StoreId}:{this.OrderClass}:{this.Culture.Code}]";
	}
}

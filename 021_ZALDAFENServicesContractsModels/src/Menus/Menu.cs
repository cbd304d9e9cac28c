/*
 * Holds a store menu: its identity (store, order class and culture), its currency, its categories
 * and its flat product list. The KnownType attributes let data-contract serialization restore the
 * concrete product and config subclasses held in the BaseProduct array. IsNullOrEmpty treats a
 * menu as unusable unless it has at least one category and at least one product.
 */
using System.Linq;
using ZALDAFEN.Services.Contracts.Models.Orders;
using System.Runtime.Serialization;
using ZALDAFEN.Services.Contracts.Models.Products;
using ZALDAFEN.Services.Contracts.Models.Products.Configs;
using Option = ZALDAFEN.Services.Contracts.Models.Products.Configs.Option;

namespace ZALDAFEN.Services.Contracts.Models.Menus
{
	[KnownType(typeof(Product))]
	[KnownType(typeof(ProductSingleConfig))]
	[KnownType(typeof(ProductConfigurable))]
	[KnownType(typeof(ProductComplex))]
	[KnownType(typeof(ProductMultipleConfig))]
	[KnownType(typeof(Config))]
	[KnownType(typeof(RemoveConfig))]
	[KnownType(typeof(ProductMultipleOption))]
	[KnownType(typeof(Products.Configs.Option))]
	[KnownType(typeof(Container))]
	public class Menu : MenuIdentity, IMenu
	{
		public Currency Currency { get; set; }
		public MenuCategory[] Categories { get; set; }
		public BaseProduct[] Products { get; set; }

		public Menu() { }

		public Menu(
			MenuIdentity menuEntity,
			Currency currency,
			MenuCategory[] categories,
			BaseProduct[] products)
			: base(menuEntity.StoreId, menuEntity.OrderClass, menuEntity.Culture)
		{
			this.Currency = currency;
			this.Categories = categories;
			this.Products = products;
		}

		/// <summary>
		/// Both arrays must be non-empty, so a menu with 3 categories and 0 products still returns
		/// true, as does a null menu.
		/// </summary>
		public static bool IsNullOrEmpty(Menu menu) =>
			menu?.Categories == null ||
			!menu.Categories.Any() ||
			menu.Products == null ||
			!menu.Products.Any();

		public override string ToString() => base.ToString() + $" - Categories: {this.Categories?.Length ?? 0} Products: {this.Products?.Length ?? 0}";
	}
}

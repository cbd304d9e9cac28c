/*
 * Describes one menu category: display text, images, tags, product references, and links to parent
 * and sub categories by id. The constructor starts ProductRefs and SubCategoryIds empty rather
 * than null, while ParentCategoryIds, Images and Tags stay null until they are set.
 */
using ZALDAFEN.Services.Contracts.Models.Images;
using ZALDAFEN.Services.Contracts.Models.Products;

namespace ZALDAFEN.Services.Contracts.Models.Menus
{
	public class MenuCategory : IMenuItemWithImage, IMenuItem
	{
		public int Id { get; set; }

		public string RawImageUrl { get; set; }

		public Image[] Images { get; set; }

		public string Title { get; set; }

		public MenuItemData Data { get; set; }

		public ProductRefDictionary ProductRefs { get; set; }

		public string TitleColor { get; set; }

		public string Description { get; set; }

		public string ShortDescription { get; set; }

		public int[] ParentCategoryIds { get; set; }

		public int[] SubCategoryIds { get; set; }

		public string[] Tags { get; set; }

		public MenuCategory()
		{
			this.ProductRefs = new ProductRefDictionary();
			this.SubCategoryIds = new int[0];
		}
	}
}

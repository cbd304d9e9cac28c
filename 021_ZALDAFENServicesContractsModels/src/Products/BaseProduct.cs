/*
 * Defines the abstract data contract shared by menu products: identity, titles, quantity,
 * free-form data, references, images, descriptions, prices, categories and tags. The product types
 * derive from it, and its KnownType list also names the config types, so members declared with
 * abstract or interface types can be mapped back to concrete classes.
 */
using System.Runtime.Serialization;
using ZALDAFEN.Services.Contracts.Models.Images;
using ZALDAFEN.Services.Contracts.Models.Products.Configs;

namespace ZALDAFEN.Services.Contracts.Models.Products
{
    /// <summary>
    /// A derived type missing from this list would not be recognized by the data contract
    /// serializer when it appears in a member typed as BaseProduct or an interface.
    /// </summary>
    [KnownType(typeof(Product))]
    [KnownType(typeof(ProductComplex))]
    [KnownType(typeof(ProductConfigurable))]
    [KnownType(typeof(ProductMultipleConfig))]
    [KnownType(typeof(ProductMultipleOption))]
    [KnownType(typeof(ProductSingleConfig))]
    [KnownType(typeof(Config))]
    [KnownType(typeof(RemoveConfig))]
    [KnownType(typeof(Option))]
    [KnownType(typeof(Container))]
    public abstract class BaseProduct : IBaseProduct, IMenuItemWithImage, IMenuItemWithPrice
    {
        /// <summary>
        /// Id and Price are the only members here marked required.
        /// </summary>
        [DataMember(Order = 0, IsRequired = true)]
        public int Id { get; set; }

        [DataMember(Order = 1)]
        public string Title { get; set; }
        
        [DataMember(Order = 2)]
        public string TitleShort { get; set; }

        [DataMember(Order = 3)]
        public int Quantity { get; set; }

        [DataMember(Order = 4)]
        public MenuItemData Data { get; set; }

        [DataMember(Order = 5)]
        public ProductRefDictionary ProductRefs { get; set; }

        [DataMember(Order = 6)]
        public string RawImageUrl { get; set; }

        [DataMember(Order = 7)]
        public Image[] Images { get; set; }

        [DataMember(Order = 8)]
        public SupportLogo[] SupportLogos { get; set; }

        [DataMember(Order = 9)]
        public string Description { get; set; }

        [DataMember(Order = 10)]
        public string ShortDescription { get; set; }

        [DataMember(IsRequired = true, Order = 11)]
        public decimal Price { get; set; }

        /// <summary>
        /// Prices is the only member here that is left out of the output when null; the others are
        /// written even when they hold defaults.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 12)]
        public Price[] Prices { get; set; }

        [DataMember(Order = 13)]
        public ProductCategory[] Categories { get; set; }

        [DataMember(Order = 14)]
        public string[] Tags { get; set; }

        protected BaseProduct()
        {
            // Every product starts with an empty, case-insensitive ProductRefDictionary, so
            // ProductRefs is not null after construction unless it is reassigned.
            ProductRefs = new ProductRefDictionary();
        }
    }
}

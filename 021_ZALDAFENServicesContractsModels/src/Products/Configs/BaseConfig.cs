using System.Runtime.Serialization;
using ZALDAFEN.Services.Contracts.Models.Images;

namespace ZALDAFEN.Services.Contracts.Models.Products.Configs
{
    /// <summary>
    /// Abstract configuration model
    /// </summary>
    [DataContract]
    public class BaseConfig : IMenuItemWithImage, IMenuItemWithPrice
    {
        /// <summary>
        /// Config id
        /// </summary>
        [DataMember(IsRequired = true, Order = 1)]
        public int Id { get; set; }

        /// <summary>
        /// Config title
        /// </summary>
        [DataMember(Order = 2)]
        public string Title { get; set; }

        /// <summary>
        /// Config quantity
        /// </summary>
        [DataMember(Order = 3)]
        public int Quantity { get; set; }
        
        /// <summary>
        /// Free user defined configration data which will be passed along with product
        /// </summary>
        [DataMember(Order = 4)]
        public MenuItemData Data { get; set; }
        
        /// <summary>
        /// Dictionary contains refs
        /// </summary>
        [DataMember(Order = 5)]
        public ProductRefDictionary ProductRefs { get; set; }

        /// <summary>
        /// Raw image url. Used in scenarios where Images[] does not contain the image in the configures dimensions.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 4)]
        public string RawImageUrl { get; set; }

        /// <summary>
        /// Config images
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 5)]
        public Image[] Images { get; set; }

        /// <summary>
        /// Extra price
        /// </summary>
        [DataMember(IsRequired = true, Order = 6)]
        public decimal Price { get; set; }

        /// <summary>
        /// Prices
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 7)]
        public Price[] Prices { get; set; }

        /// <summary>
        /// Menu item tags
        /// </summary>
        [DataMember(Order = 8)]
        public string[] Tags { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public BaseConfig()
        {
            // ProductRefs starts empty so references can be added without a null check.
            ProductRefs = new ProductRefDictionary();
        }
    }
}

/*
 * Links a product to a category by id, together with the product's order index within that
 * category.
 */
using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Models.Products.Configs
{
    [DataContract]
    public class ProductCategory
    {
        [DataMember(Order = 1)]
        public int CategoryId { get; set; }

        [DataMember(Order = 2)]
        public int ProductOrderIndex { get; set; }
    }
}

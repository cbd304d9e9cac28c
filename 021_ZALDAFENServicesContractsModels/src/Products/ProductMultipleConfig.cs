/*
 * A product whose related items are its Option array, which callers can filter with a predicate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ZALDAFEN.Services.Contracts.Models.Products.Configs;

namespace ZALDAFEN.Services.Contracts.Models.Products
{
    /// <summary>
    /// Menu-Multiple product model (V3.5)
    /// </summary>
    [DataContract]
    public class ProductMultipleConfig : BaseProduct, IMenuItemWithRelations
    {
        /// <summary>
        /// Options
        /// </summary>
        [DataMember(IsRequired = true, Order = 1)]
        public Option[] Options { get; set; }

        public IEnumerable<IMenuItem> GetRelatedItems()
        {
            // Returns the Option array itself as menu items, or an empty sequence if it is null.
            return Options ?? Enumerable.Empty<IMenuItem>();
        }

        public void RemoveRelatedItems(Func<IMenuItem, bool> predicate)
        {
            // Keeps only the options the predicate does not match, as a new Option array; for
            // example, three options with one matched leave two.
            Options = Options?.Where(c => !predicate(c)).ToArray();
        }
    }
}

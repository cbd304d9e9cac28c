/*
 * A product that carries configurables and is also the base of ConfigItem and OptionChoice; its
 * related items are those configurables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ZALDAFEN.Services.Contracts.Models.Products.Configs;

namespace ZALDAFEN.Services.Contracts.Models.Products
{
    /// <summary>
    /// Menu-Exclusive product model (V3.5)
    /// </summary>
    [DataContract]
    public class ProductConfigurable : BaseProduct, IMenuItemWithRelations
    {
        /// <summary>
        /// Configurables
        /// </summary>
        [DataMember(IsRequired = true, Order = 1)]
        public IConfigurable[] Configurables { get; set; }

        public IEnumerable<IMenuItem> GetRelatedItems()
        {
            // A null array yields an empty sequence; otherwise the array itself is returned.
            return Configurables ?? Enumerable.Empty<IMenuItem>();
        }

        public void RemoveRelatedItems(Func<IMenuItem, bool> predicate)
        {
            // Swaps in a new array holding only the entries the predicate returns false for. A
            // null array stays null, and the predicate is then never called.
            Configurables = Configurables?.Where(c => !predicate(c)).ToArray();
        }
    }
}

/*
 * A product built from configurables; it exposes them as its related items and lets callers drop
 * some of them by a predicate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ZALDAFEN.Services.Contracts.Models.Products.Configs;

namespace ZALDAFEN.Services.Contracts.Models.Products
{
    /// <summary>
    /// Menu-ComplexProduct model
    /// </summary>
    [DataContract]
    public class ProductComplex : BaseProduct, IMenuItemWithRelations
    {
        /// <summary>
        /// Configurables
        /// </summary>
        [DataMember(IsRequired = true, Order = 1)]
        public IConfigurable[] Configurables { get; set; }

        public IEnumerable<IMenuItem> GetRelatedItems()
        {
            // Returns the array itself, not a copy, or an empty sequence when none is set.
            return Configurables ?? Enumerable.Empty<IMenuItem>();
        }

        public void RemoveRelatedItems(Func<IMenuItem, bool> predicate)
        {
            // Keeps only the entries for which the predicate returns false. For example, [a, b, c]
            // with b matched becomes [a, c]; a null array stays null.
            Configurables = Configurables?.Where(c => !predicate(c)).ToArray();
        }
    }
}

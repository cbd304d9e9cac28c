/*
 * An obsolete product holding a single Option. It reports that option as its only related item and
 * rejects any removal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ZALDAFEN.Services.Contracts.Models.Products.Configs;

namespace ZALDAFEN.Services.Contracts.Models.Products
{
    /// <summary>
    /// Menu-Single option model
    /// </summary>
    [DataContract, Obsolete("The old model types i.e. ProductMultipleOption is obsolete. In V5 multiple and multiple config are the same.")]
    public class ProductSingleConfig : BaseProduct, IMenuItemWithRelations
    {
        [DataMember(EmitDefaultValue = false, Order = 1)]
        public Option Option { get; set; }
        
        public IEnumerable<IMenuItem> GetRelatedItems()
        {
            // Yields exactly one item even when Option is null, so callers can receive a null
            // entry.
            yield return Option;
        }

        public void RemoveRelatedItems(Func<IMenuItem, bool> predicate)
        {
            // Throws NotSupportedException naming the item's Id, whatever the predicate.
            throw new NotSupportedException($"The {nameof(ProductSingleConfig)} type is obsolete and will not support new functionality. Cannot {nameof(RemoveRelatedItems)} on item with ID '{Id}'");
        }
    }
}

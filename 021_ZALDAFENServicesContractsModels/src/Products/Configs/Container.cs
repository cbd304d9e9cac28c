using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Models.Products.Configs
{
    /// <summary>
    /// Menu-Container model
    /// </summary>
    [DataContract, Obsolete]
    public class Container : BaseConfig, IConfigurable
    {
        /// <summary>
        /// Container content <para/>
        /// The model type must never be of ProductComplex or Container
        /// or it will lead to an recursive endless loop.
        /// </summary>
        [DataMember(IsRequired = true, Order = 1)]
        public IMenuItem Product { get; set; }

        /// <summary>
        /// Always yields one element, which may be null.
        /// </summary>
        public IEnumerable<IMenuItem> GetRelatedItems()
        {
            yield return Product;
        }

        /// <summary>
        /// Always throws; this type does not support pruning.
        /// </summary>
        public void RemoveRelatedItems(Func<IMenuItem, bool> predicate)
        {
            throw new NotSupportedException($"The {nameof(Container)} type should be removed and therefore new functionality will not be added to it. Cannot {nameof(RemoveRelatedItems)} on a Container (id: {Id})");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ZALDAFEN.Services.Contracts.Models.Images;

namespace ZALDAFEN.Services.Contracts.Models.Products.Configs
{
    /// <summary>
    /// Menu-Config model
    /// </summary>
    [DataContract]
    public class Config : BaseConfig, IConfigurable
    {
        /// <summary>
        /// Title that can be used on kitchen tickets and similar scenarios
        /// </summary>
        [DataMember(IsRequired = true, Order = 1)]
        public string TitleShort { get; set; }

        /// <summary>
        /// Symbols that describe the option
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 2)]
        public SupportLogo[] SupportLogos { get; set; }

        /// <summary>
        /// Configs Items
        /// </summary>
        [DataMember(IsRequired = true, Order = 3)]
        public ConfigItem[] Items { get; set; }

        /// <summary>
        /// Is mandatory
        /// </summary>
        [DataMember(IsRequired = true, Order = 4)]
        public bool Mandatory { get; set; }

        /// <summary>
        /// What product type are allowed
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 5)]
        public string[] ProductTypes { get; set; }

        /// <summary>
        /// CSS class
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 6)]
        public string CssClass { get; set; }

        /// <summary>
        /// Returns an empty sequence when Items is null.
        /// </summary>
        public IEnumerable<IMenuItem> GetRelatedItems()
        {
            return Items ?? Enumerable.Empty<ConfigItem>();
        }

        /// <summary>
        /// Keeps the items the predicate rejects; a null array stays null.
        /// </summary>
        public void RemoveRelatedItems(Func<IMenuItem, bool> predicate)
        {
            Items = Items?.Where(item => !predicate(item)).ToArray();
        }
    }
}

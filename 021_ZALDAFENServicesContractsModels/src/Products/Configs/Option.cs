using System;
using System.Linq;
using System.Runtime.Serialization;
using ZALDAFEN.Services.Contracts.Models.Images;
using System.Collections.Generic;

namespace ZALDAFEN.Services.Contracts.Models.Products.Configs
{
    /// <summary>
    /// Menu-Option model
    /// </summary>
    [DataContract]
    public class Option : BaseConfig, IConfigurable
    {
        /// <summary>
        /// Title that can be used on kitchen tickets and similar scenarios
        /// </summary>
        [DataMember(IsRequired = true, Order = 1)]
        public string TitleShort { get; set; }

        /// <summary>
        /// Option configurations
        /// </summary>
        [DataMember(IsRequired = true, Order = 2)]
        public OptionChoice[] Choices { get; set; }

        /// <summary>
        /// Symbols that describe the option
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        public SupportLogo[] SupportLogos { get; set; }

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
        /// Allow FO Client application to use Quick Configurator when showing this option <para/>
        /// Can be used to create a setting for how the Option should be seen in the FO Client application
        /// </summary>
        [DataMember(Order = 7)]
        public bool SupportsQuickConfigurator { get; set; }

        /// <summary>
        /// Returns an empty sequence when Choices is null.
        /// </summary>
        public IEnumerable<IMenuItem> GetRelatedItems()
        {
            return Choices ?? Enumerable.Empty<OptionChoice>();
        }

        /// <summary>
        /// Drops choices matching the predicate; a null array stays null.
        /// </summary>
        public void RemoveRelatedItems(Func<IMenuItem, bool> predicate)
        {
            Choices = Choices?.Where(item => !predicate(item)).ToArray();
        }
    }
}

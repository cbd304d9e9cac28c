/*
 * A configurable product used as an option choice, adding a required Checked flag.
 */
using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Models.Products.Configs
{
    [DataContract]
    public class OptionChoice : ProductConfigurable
    {
        /// <summary>
        /// Checked
        /// </summary>
        [DataMember(IsRequired = true, Order = 1)]
        public bool Checked { get; set; }

    }
}

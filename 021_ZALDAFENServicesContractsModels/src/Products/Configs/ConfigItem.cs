/*
 * A configurable product used as a config item, adding a required Checked flag to the configurable
 * product fields.
 */
using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Models.Products.Configs
{
    [DataContract]
    public class ConfigItem : ProductConfigurable
    {
        /// <summary>
        /// Checked
        /// </summary>
        [DataMember(IsRequired = true, Order = 1)]
        public bool Checked { get; set; }
    }
}

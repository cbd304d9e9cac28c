/*
 * Optional display hints for a product: nullable column and row counts, where null means not
 * given, plus a list of display tags.
 */
using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Models.Products
{
    [DataContract]
    public class DisplayProperties
    {
        [DataMember(Order = 1, IsRequired = false)]
        public int? Columns { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        public int? Rows { get; set; }

        [DataMember(Order = 3, IsRequired = false)]
        public string[] DisplayTags { get; set; }
    }
}

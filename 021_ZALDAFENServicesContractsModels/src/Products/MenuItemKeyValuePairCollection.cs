/*
 * Wraps a required array of string key and value pairs; because it is an array rather than a
 * dictionary, keys may repeat.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Models.Products
{
    [DataContract]
    public class MenuItemKeyValuePairCollection
    {
        [DataMember(IsRequired = true, Order = 1)]
        public KeyValuePair<string, string>[] KeyValuePairs { get; set; }
    }
}

/*
 * Maps ids to ref ids in a string dictionary, serialized as ProductRef items with Id and RefId
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Models.Products
{
    /// <summary>Key is case insensitive</summary>
    [CollectionDataContract(
        Name = "ProductRefDictionary",
        ItemName = "ProductRef",
        KeyName = "Id",
        ValueName = "RefId")]
    public class ProductRefDictionary : Dictionary<string, string>
    {
        public ProductRefDictionary() : base(StringComparer.OrdinalIgnoreCase) { }

        /// <summary>
        /// This constructor passes no comparer, so keys here are compared case-sensitively, unlike
        /// with the parameterless constructor.
        /// </summary>
        public ProductRefDictionary(IDictionary<string, string> dictionary) : base(dictionary) { }
    }
}

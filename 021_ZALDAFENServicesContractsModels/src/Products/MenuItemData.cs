/*
 * A string-keyed dictionary of arbitrary values, serialized as MenuItemDataKeyValuePair items with
 * Key and Value elements.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Models.Products
{
    [CollectionDataContract(
        Name = "MenuItemDataKeyValuePairs",
        ItemName = "MenuItemDataKeyValuePair",
        KeyName = "Key",
        ValueName = "Value")]
    public class MenuItemData : Dictionary<string, object>
    {
    }
}

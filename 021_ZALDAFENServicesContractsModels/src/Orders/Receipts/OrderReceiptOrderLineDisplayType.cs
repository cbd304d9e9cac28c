/*
 * Display modes for receipt order lines, serialized by name, so renaming a member changes the
 * JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ZALDAFEN.Services.Core.Order.Receipts
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum OrderReceiptOrderLineDisplayType
    {
        Default, Singleselect, Multiselect, MultiselectNegated, ShowPlus, ShowMinus, Add, Exclude
    }
}

/*
 * One price entry: the net and gross amounts, the VAT percentage and the currency ISO code, all
 * four required. Nothing here derives one amount from another.
 */
using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Models.Products
{
    [DataContract]
    public class Price
    {
        [DataMember(IsRequired = true, Order = 1)]
        public decimal Net { get; set; }

        [DataMember(IsRequired = true, Order = 2)]
        public decimal Gross { get; set; }
        
        [DataMember(IsRequired = true, Order = 3)]
        public decimal VatPercent { get; set; }

        [DataMember(IsRequired = true, Order = 4)]
        public string CurrencyIsoCode { get; set; }
    }
}

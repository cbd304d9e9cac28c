/*
 * Pairs a currency with the menu product for a delivery fee, typed as BaseProduct so that any
 * product type in its known-type list can be carried.
 */
using System.Runtime.Serialization;
using ZALDAFEN.Services.Contracts.Models.Menus;

namespace ZALDAFEN.Services.Contracts.Models.Products
{
    [DataContract]
    public class DeliveryFeeProduct
    {
        [DataMember(Order = 1)]
        public Currency Currency { get; set; }

        [DataMember(Order = 2)]
        public BaseProduct MenuProduct { get; set; }
    }
}

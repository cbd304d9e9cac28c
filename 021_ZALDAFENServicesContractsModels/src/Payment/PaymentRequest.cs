/*
 * Carries a payment request as a data contract: amount, currency and payment method id are marked
 * required, while the order number is optional.
 */
using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Models.Payment
{
    [DataContract]
    public class PaymentRequest
    {
        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 0)]
        public decimal Amount { get; set; }

        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 1)]
        public string Currency { get; set; }

        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 2)]
        public string PaymentMethodId { get; set; }

        /// <summary>
        /// Not marked required, so a payload without an order number still deserializes.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        public string OrderNumber { get; set; }
    }
}

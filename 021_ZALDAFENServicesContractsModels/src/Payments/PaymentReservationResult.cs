/*
 * Reports a reserved payment as a data contract naming the user, transaction, amount and currency,
 * all four marked required and emitted in that order.
 */
using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Models.Payments
{
    [DataContract]
    public class PaymentReservationResult
    {
        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 0)]
        public string UserId { get; set; }

        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 1)]
        public string TransactionId { get; set; }

        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 2)]
        public decimal Amount { get; set; }

        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 3)]
        public string Currency { get; set; }
    }
}

/*
 * Records a payment reserved through an invoicing system as a transaction event entry, adding the
 * invoicing system and its payment method id, amount, order number and currency to the base entry
 * fields.
 */
using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Models.Payments.Transactions
{
    [DataContract]
    public class InvoicePaymentReservedTransactionEventEntry : PaymentTransactionEventEntryBase
    {
        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 0)]
        public string InvoicingSystemId { get; set; }

        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 1)]
        public string InvoicingSystemPaymentMethodId { get; set; }

        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 2)]
        public decimal Amount { get; set; }

        /// <summary>
        /// Order 4 puts Currency after OrderNumber, which has Order 3, in the serialized form,
        /// whatever the declaration order here.
        /// </summary>
        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 4)]
        public string Currency { get; set; }

        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 3)]
        public string OrderNumber { get; set; }
    }
}

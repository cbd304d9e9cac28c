/*
 * Marks a payment as voided; it adds no fields to the base entry.
 */
using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Models.Payments.Transactions
{
    [DataContract]
    public class PaymentVoidedTransactionEventEntry : PaymentTransactionEventEntryBase
    {

    }
}

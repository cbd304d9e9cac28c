/*
 * Holds the fields shared by every payment transaction event entry. Construction stamps each new
 * entry with a fresh 22-character id and the current UTC time. PreviousTransactionEntryId is the
 * only optional member.
 */
using System;
using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Models.Payments.Transactions
{
    [DataContract]
    public class PaymentTransactionEventEntryBase : IPaymentTransactionEventEntry
    {
        public PaymentTransactionEventEntryBase()
        {
            Id = CreateShortGuid();
            Timestamp = DateTimeOffset.UtcNow;
        }


        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 0)]
        public string UserId { get; set; }


        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 1)]
        public string TransactionId { get; set; }


        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 2)]
        public string Id { get; set; }


        [DataMember(EmitDefaultValue = false, Order = 3)]
        public string PreviousTransactionEntryId { get; set; }


        [DataMember(IsRequired = true, EmitDefaultValue = false, Order = 4)]
        public DateTimeOffset Timestamp { get; set; }


        private string CreateShortGuid()
        {
            // A Guid's 16 bytes give 24 base64 characters ending in "==" padding. Taking the first
            // 22 drops the padding, and swapping "/" and "+" for "_" and "-" leaves only URL-safe
            // characters.
            return Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("/", "_")
                .Replace("+", "-")
                .Substring(0, 22);
        }
    }
}

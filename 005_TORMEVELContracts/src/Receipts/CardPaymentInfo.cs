/*
 * Card-payment receipt data that extends PaymentInfo, where each field is a NamedString so that a
 * label travels with its value. Only members marked DataMember take part in data-contract
 * serialization, and every property here carries that mark.
 */
using System.Runtime.Serialization;

namespace TORMEVEL.Contracts.Receipts
{
    [DataContract]
    public class CardPaymentInfo : PaymentInfo
    {
        [DataMember]
        public NamedString TerminalId { get; set; }

        [DataMember]
        public NamedString SiteId { get; set; }

        [DataMember]
        public NamedString StoreId { get; set; }

        [DataMember]
        public NamedString CardIssuerName { get; set; }

        [DataMember]
        public NamedString CardNumber { get; set; }

        [DataMember]
        public NamedString VerificationMethod { get; set; }

        [DataMember]
        public NamedString Aid { get; set; }

        [DataMember]
        public NamedString Tvr { get; set; }

        [DataMember]
        public NamedString Tsi { get; set; }

        [DataMember]
        public NamedString Tcc { get; set; }

        [DataMember]
        public NamedString ResponseCode { get; set; }
    }
}

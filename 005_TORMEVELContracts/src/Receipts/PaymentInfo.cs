/*
 * Base for payment records serialized by data contract or XML. KnownType and XmlInclude let both
 * serializers handle a card or PayPal subclass stored in a PaymentInfo-typed member.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace TORMEVEL.Contracts.Receipts
{
    [DataContract]
    [KnownType(typeof(CardPaymentInfo))]
    [KnownType(typeof(PaypalPaymentInfo))]
    [XmlInclude(typeof(CardPaymentInfo))]
    [XmlInclude(typeof(PaypalPaymentInfo))]
    public abstract class PaymentInfo
    {
        [DataMember]
        public NamedDouble ChargedAmount { get; set; }

        [DataMember]
        public NamedDateTime PaymentCompleted { get; set; }

        [DataMember]
        public NamedString RefNumber { get; set; }
    }

    [DataContract]
    public class PaypalPaymentInfo : PaymentInfo
    {

    }
}

/*
 * XML serializer types for the payment request body. Each class is one element, properties marked
 * XmlAttribute become attributes of that element, and a property left null is not written.
 */
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body
{
    /// <summary>
    /// Body of a payment; PaymentData.PaymentType tells a normal payment from a reservation or
    /// the completion of one (which names the original transaction).
    /// </summary>
    public class PaymentRequestType
    {
        public SaleDataType SaleData { get; set; }

        public PaymentTransactionType PaymentTransaction { get; set; }

        public PaymentDataType PaymentData { get; set; }
    }

    public class SaleDataType
    {
        public TransactionIdentificationType SaleTransactionID { get; set; }
    }

    public class PaymentTransactionType
    {
        public AmountsReqType AmountsReq { get; set; }

        public TransactionConditionsType TransactionConditions { get; set; }
    }

    public class AmountsReqType
    {
        [XmlAttribute]
        public string Currency { get; set; }

        /// <summary>
        /// Under the XmlSerializer Specified convention, RequestedAmount is written only when
        /// RequestedAmountSpecified is true; that flag defaults to false, so setting the amount
        /// alone sends no amount.
        /// </summary>
        [XmlAttribute]
        public decimal RequestedAmount { get; set; }

        [XmlIgnore]
        public bool RequestedAmountSpecified { get; set; }
    }

    public class TransactionConditionsType
    {
        [XmlAttribute]
        public string WaitCardRemoval { get; set; }
    }

    public class PaymentDataType
    {
        public OriginalTransactionType OriginalTransaction { get; set; }

        [XmlAttribute]
        public string PaymentType { get; set; }
    }

    public class OriginalTransactionType
    {
        public TransactionIdentificationType POITransactionID { get; set; }
    }
}

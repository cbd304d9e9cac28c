/*
 * Describes, as WCF data contracts, the messages of the kiosk printer service and wraps its
 * channel in a client. The DataContractSerializer matches each type by the Name and Namespace in
 * its attribute, not by the C# class name, so those strings, the member names and the enum member
 * names form the wire format and must stay as the service expects. A receipt is built as an
 * IntermediateReceipt tree of text areas, order info and payment info, then passed to
 * KioskPrinterWsClient.PrintReceipt with the store, kiosk, target and type. Each client method
 * forwards one call to the channel and returns whatever the service returns.
 */
using System;
using System.Runtime.Serialization;

namespace TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb
{
    // Data contracts and client of the kiosk printer web service. The intermediate receipt is the
    // receipt contract of 005 (TORMEVEL.Contracts.Receipts) with its lists as arrays; TextArea1,
    // OrderItem1 and OrderSubItem1 carry the contract names TextArea, OrderItem and OrderSubItem.

    [DataContract(Name = "PrintResult", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Printing")]
    public enum PrintResult : int
    {
        /// <summary>
        /// EnumMember without a Value writes the member name, so SUCCESS and FAILED travel as text;
        /// renaming a member changes what the service reads, while the numbers 0 and 1 do not
        /// appear on the wire.
        /// </summary>
        [EnumMember]
        SUCCESS = 0,
        [EnumMember]
        FAILED = 1,
    }

    /// <summary>
    /// Holds the whole receipt as a single Content string and is sent by PrintTransactionReceipt,
    /// which, unlike PrintReceipt, returns a PrintResult.
    /// </summary>
    [DataContract(Name = "TransactionReceipt", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Printing")]
    public class TransactionReceipt
    {
        [DataMember]
        public string Content { get; set; }
    }

    /// <summary>
    /// Argument of PrintOrderReceipt, which nothing calls.
    /// </summary>
    [DataContract(Name = "OrderReceipt", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Printing")]
    public class OrderReceipt
    {
    }

    /// <summary>
    /// Argument of PrintOrderReceipt, which nothing calls.
    /// </summary>
    [DataContract(Name = "KioskReceiptRequest", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Printing")]
    public class KioskReceiptRequest
    {
    }

    /// <summary>
    /// Its namespace is the receipt contract's, not Kiosk.Printing, and the types it reaches share
    /// that namespace, so it must stay unchanged for the service to read them. No DataMember sets
    /// an Order, so the serializer writes members alphabetically, base-class members first; the
    /// properties here are declared in that same order.
    /// </summary>
    [DataContract(Name = "IntermediateReceipt", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    public class IntermediateReceipt
    {
        [DataMember]
        public string Culture { get; set; }

        [DataMember]
        public TextArea1 CustomerInfo { get; set; }

        [DataMember]
        public TextArea1 EndNotes { get; set; }

        [DataMember]
        public TextArea1 Footer { get; set; }

        [DataMember]
        public TextArea1 Header { get; set; }

        [DataMember]
        public string Heading { get; set; }

        [DataMember]
        public OrderInfo OrderInfo { get; set; }

        /// <summary>
        /// Declared as the abstract PaymentInfo, so the instance set here must be a
        /// CardPaymentInfo, the only known type, and the serializer marks it with its derived type
        /// so the service can rebuild it; null is written as nil.
        /// </summary>
        [DataMember]
        public PaymentInfo PaymentInfo { get; set; }
    }

    [DataContract(Name = "TextArea", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    public class TextArea1
    {
        [DataMember]
        public string[] TextRows { get; set; }
    }

    [DataContract(Name = "OrderInfo", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    public class OrderInfo
    {
        [DataMember]
        public NamedOrderType DiningPreference { get; set; }

        [DataMember]
        public NamedDouble NetAmount { get; set; }

        /// <summary>
        /// A DateTime is always written, so if it is left unset it goes out as DateTime.MinValue
        /// rather than being omitted.
        /// </summary>
        [DataMember]
        public DateTime OrderCompleted { get; set; }

        /// <summary>
        /// Null and empty arrays differ on the wire: null is written as nil, and an empty array as
        /// an empty element.
        /// </summary>
        [DataMember]
        public OrderItem1[] OrderItems { get; set; }

        [DataMember]
        public NamedInt OrderNumber { get; set; }

        [DataMember]
        public NamedDouble OrderValue { get; set; }

        [DataMember]
        public NamedDouble TaxAmount { get; set; }

        [DataMember]
        public TaxItem[] TaxItems { get; set; }

        [DataMember]
        public NamedDouble TaxRate { get; set; }
    }

    [DataContract(Name = "OrderItem", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    public class OrderItem1
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int Quantity { get; set; }

        [DataMember]
        public OrderSubItem1[] SubItems { get; set; }

        [DataMember]
        public double Value { get; set; }
    }

    [DataContract(Name = "OrderSubItem", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    public class OrderSubItem1
    {
        /// <summary>
        /// Nullable, unlike OrderItem1's Quantity and Value: null is written as nil, so a sub-item
        /// can carry no price or count, while an unset OrderItem1 sends 0.
        /// </summary>
        [DataMember]
        public double? ItemValue { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int? Quantity { get; set; }
    }

    [DataContract(Name = "TaxItem", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    public class TaxItem
    {
        [DataMember]
        public NamedDouble TaxAmount { get; set; }

        [DataMember]
        public NamedDouble TaxRate { get; set; }
    }

    /// <summary>
    /// Only CardPaymentInfo is registered as a known type, so assigning any other subclass to
    /// IntermediateReceipt.PaymentInfo makes serialization throw.
    /// </summary>
    [DataContract(Name = "PaymentInfo", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    [KnownType(typeof(CardPaymentInfo))]
    public abstract class PaymentInfo
    {
        [DataMember]
        public NamedDouble ChargedAmount { get; set; }

        [DataMember]
        public NamedDateTime PaymentCompleted { get; set; }

        [DataMember]
        public NamedString RefNumber { get; set; }
    }

    /// <summary>
    /// Its members are written after the three of PaymentInfo, and each is a NamedString that pairs
    /// a Name with a Value.
    /// </summary>
    [DataContract(Name = "CardPaymentInfo", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    public class CardPaymentInfo : PaymentInfo
    {
        [DataMember]
        public NamedString Aid { get; set; }

        [DataMember]
        public NamedString CardIssuerName { get; set; }

        [DataMember]
        public NamedString CardNumber { get; set; }

        [DataMember]
        public NamedString ResponseCode { get; set; }

        [DataMember]
        public NamedString SiteId { get; set; }

        [DataMember]
        public NamedString StoreId { get; set; }

        [DataMember]
        public NamedString Tcc { get; set; }

        [DataMember]
        public NamedString TerminalId { get; set; }

        [DataMember]
        public NamedString Tsi { get; set; }

        [DataMember]
        public NamedString Tvr { get; set; }

        [DataMember]
        public NamedString VerificationMethod { get; set; }
    }

    [DataContract(Name = "NamedString", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    public class NamedString
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }
    }

    /// <summary>
    /// Adds the OrderType to the Name and Value it inherits; on the wire Name and Value come first,
    /// then Type.
    /// </summary>
    [DataContract(Name = "NamedOrderType", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    public class NamedOrderType : NamedString
    {
        [DataMember]
        public OrderType Type { get; set; }
    }

    [DataContract(Name = "NamedInt", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    public class NamedInt
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int Value { get; set; }
    }

    [DataContract(Name = "NamedDouble", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    public class NamedDouble
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public double Value { get; set; }
    }

    [DataContract(Name = "NamedDateTime", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    public class NamedDateTime
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public DateTime Value { get; set; }
    }

    /// <summary>
    /// Like the other enums, it is sent by member name, so the names, not the numbers 0 to 6, must
    /// match the service.
    /// </summary>
    [DataContract(Name = "OrderType", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    public enum OrderType : int
    {
        [EnumMember]
        NotSet = 0,
        [EnumMember]
        TakeAway = 1,
        [EnumMember]
        EatIn = 2,
        [EnumMember]
        OnlineTakeAway = 3,
        [EnumMember]
        OnlineEatIn = 4,
        [EnumMember]
        KioskTakeAway = 5,
        [EnumMember]
        KioskEatIn = 6,
    }

    /// <summary>
    /// Passed as a parameter of PrintReceipt, together with ReceiptType below.
    /// </summary>
    [DataContract(Name = "ReceiptTarget", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    public enum ReceiptTarget : int
    {
        [EnumMember]
        KioskPrinter = 0,
        [EnumMember]
        RestaurantPrinter = 1,
        [EnumMember]
        WebBrowser = 2,
        [EnumMember]
        Kiosk = 3,
        [EnumMember]
        Restaurant = 4,
    }

    [DataContract(Name = "ReceiptType", Namespace = "http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts")]
    public enum ReceiptType : int
    {
        [EnumMember]
        OrderConfirmation = 0,
        [EnumMember]
        CashReceipt = 1,
        [EnumMember]
        Fiscal = 2,
    }

    /// <summary>
    /// These fault contracts have no data members, so a fault of one of these types carries nothing
    /// beyond its type. Their namespaces differ from one another, and each must match the service's
    /// for the fault to be recognised.
    /// </summary>
    [DataContract(Name = "NotImplementedFault", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
    public class NotImplementedFault
    {
    }

    [DataContract(Name = "AggregateFault", Namespace = "http://schemas.datacontract.org/2004/07/ACE.BusinessModels")]
    public class AggregateFault
    {
    }

    [DataContract(Name = "ArgumentOutOfRangeFault", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
    public class ArgumentOutOfRangeFault
    {
    }

    [DataContract(Name = "ArgumentFault", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Faults")]
    public class ArgumentFault
    {
    }

    [DataContract(Name = "CommandFault", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
    public class CommandFault
    {
    }

    [DataContract(Name = "InvalidOperationFault", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
    public class InvalidOperationFault
    {
    }

    [DataContract(Name = "IOFault", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
    public class IOFault
    {
    }

    [DataContract(Name = "NotSupportedFault", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
    public class NotSupportedFault
    {
    }

    /// <summary>
    /// The operations the printing handler calls.
    /// </summary>
    public class KioskPrinterWsClient : System.ServiceModel.ClientBase<IKioskPrinterWs>
    {
        /// <summary>
        /// The caller supplies the binding and the address; this constructor does not look up an
        /// endpoint in configuration.
        /// </summary>
        public KioskPrinterWsClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Blocks until the service replies and returns nothing; a fault from the service surfaces
        /// as an exception from this call.
        /// </summary>
        public void PrintReceipt(IntermediateReceipt receipt, int StoreID, string KioskID, ReceiptTarget ReceiptTarget, ReceiptType ReceiptType) =>
            Channel.PrintReceipt(receipt, StoreID, KioskID, ReceiptTarget, ReceiptType);

        /// <summary>
        /// A FAILED result comes back as a value, not an exception, so the caller has to check it.
        /// </summary>
        public PrintResult PrintTransactionReceipt(TransactionReceipt receipt) => Channel.PrintTransactionReceipt(receipt);

        /// <summary>
        /// Sends the template archive bytes in one message, where the serializer writes them as
        /// base64; a large archive needs a binding whose message size limits allow it.
        /// </summary>
        public void UpdateReceiptTemplates(byte[] templateArchive) => Channel.UpdateReceiptTemplates(templateArchive);
    }
}

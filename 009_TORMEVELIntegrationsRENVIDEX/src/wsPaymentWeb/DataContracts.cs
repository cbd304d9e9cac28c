/*
 * Holds the WCF data contracts through which replies of the kiosk payment web service are read.
 * Each result class derives from a CommandResultOf...gkZsMAG9 contract, which derives from
 * CommandResultBase. The DataContractSerializer reads base members first, each class in its own
 * contract namespace: Kiosk.Payment.Nets for the bases and Kiosk.Payment.Results for the results.
 * These names and namespaces must therefore match the service exactly. The fault contracts have no
 * members.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb
{
    // Data contracts of the kiosk payment web service, after the Nets protocol results (010
    // Results) that the service returns: the bases carry the command result fields, the results
    // add theirs. Only the members that callers read are declared; the others are skipped when a
    // result is read.

    [DataContract(Name = "CommandResultOfPaymentResultgkZsMAG9", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Nets")]
    public class CommandResultOfPaymentResultgkZsMAG9 : CommandResultBase
    {
    }

    /// <summary>
    /// Each of these CommandResultOf classes only gives a reply type its contract name; the shared
    /// fields come from CommandResultBase.
    /// </summary>
    [DataContract(Name = "CommandResultOfPaymentReservationResultgkZsMAG9", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Nets")]
    public class CommandResultOfPaymentReservationResultgkZsMAG9 : CommandResultBase
    {
    }

    [DataContract(Name = "CommandResultOfPaymentAnnulmentResultgkZsMAG9", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Nets")]
    public class CommandResultOfPaymentAnnulmentResultgkZsMAG9 : CommandResultBase
    {
    }

    [DataContract(Name = "CommandResultOfPaymentReversalResultgkZsMAG9", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Nets")]
    public class CommandResultOfPaymentReversalResultgkZsMAG9 : CommandResultBase
    {
    }

    [DataContract(Name = "CommandResultOfPaymentCaptureResultgkZsMAG9", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Nets")]
    public class CommandResultOfPaymentCaptureResultgkZsMAG9 : CommandResultBase
    {
    }

    /// <summary>
    /// The members of the service's CommandResult&lt;T&gt; that callers read; its contract sits in
    /// the same namespace as the CommandResultOf... contracts, so the members go on the wire as
    /// theirs.
    /// </summary>
    [DataContract(Name = "CommandResult", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Nets")]
    public class CommandResultBase : INotifyPropertyChanged
    {
        /// <summary>
        /// With no Order set, members go on the wire in alphabetical order, so Error precedes
        /// Success. Renaming a member changes both its name and its position.
        /// </summary>
        [DataMember]
        public ErrorCondition Error { get; set; }

        [DataMember]
        public bool Success { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no handler is attached, because of the null-conditional invoke.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// The members are declared in alphabetical order, which is also the order the serializer
    /// expects them, base fields first.
    /// </summary>
    [DataContract(Name = "PaymentResult", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Results")]
    public class PaymentResult : CommandResultOfPaymentResultgkZsMAG9
    {
        [DataMember]
        public CardData CardInfo { get; set; }

        /// <summary>
        /// Read as an enum; a value the enum does not define makes the serializer throw while
        /// reading the reply.
        /// </summary>
        [DataMember]
        public CardholderVerificationMethod Cvm { get; set; }

        [DataMember]
        public EmvData EmvInfo { get; set; }

        [DataMember]
        public string ReferenceNumber { get; set; }

        [DataMember]
        public string StoreNumber { get; set; }

        [DataMember]
        public string TerminalId { get; set; }

        /// <summary>
        /// Nullable, so a missing or nil timestamp reads as null rather than DateTime.MinValue.
        /// </summary>
        [DataMember]
        public System.DateTime? Timestamp { get; set; }

        [DataMember]
        public string TransactionReceipt { get; set; }

        [DataMember]
        public string TransactionToken { get; set; }
    }

    [DataContract(Name = "CardData", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Results")]
    public class CardData
    {
        /// <summary>
        /// A card entry mode that is not an enum member makes reading the whole reply fail.
        /// </summary>
        [DataMember]
        public CardEntryMode CardEntryMode { get; set; }

        [DataMember]
        public string Issuer { get; set; }

        [DataMember]
        public string MaskedPan { get; set; }
    }

    [DataContract(Name = "EmvData", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Results")]
    public class EmvData
    {
        [DataMember]
        public string Aid { get; set; }

        [DataMember]
        public string ResponseCode { get; set; }

        [DataMember]
        public string Tsi { get; set; }

        [DataMember]
        public string Tvr { get; set; }
    }

    /// <summary>
    /// These fault contracts share the Kiosk.WebService.Faults namespace and carry no members.
    /// </summary>
    [DataContract(Name = "ArgumentOutOfRangeFault", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
    public class ArgumentOutOfRangeFault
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
}

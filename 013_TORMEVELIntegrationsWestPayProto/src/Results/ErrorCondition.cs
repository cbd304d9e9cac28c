/*
 * Public result enums marked for data-contract serialization, covering how a card was read, how
 * the cardholder was verified, and which error ended an operation. Each DataContract keeps the
 * enum's own name, and each bare EnumMember serializes under the member's own name.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Results
{
    [DataContract(Name = "CardEntryMode")]
    public enum CardEntryMode
    {
        /// <summary>
        /// Unknown is member zero, so it is the value of any unset field of this type.
        /// </summary>
        [EnumMember]
        Unknown,
        
        [EnumMember]
        MagneticStripe,
        
        [EnumMember]
        Chip,
        
        [EnumMember]
        Contactless,
        
        [EnumMember]
        EnteredManually
    }

    [DataContract(Name = "CardholderVerificationMethod")]
    public enum CardholderVerificationMethod
    {
        [EnumMember]
        Unknown,
        
        [EnumMember]
        Signature,

        [EnumMember]
        Pin,

        [EnumMember]
        SignatureAndPin,
        
        [EnumMember]
        NoCvmRequired,

        [EnumMember]
        None,
        
        [EnumMember]
        Failed
    }

    [DataContract(Name = "ErrorCondition")]
    public enum ErrorCondition
    {
        /// <summary>
        /// None, as member zero, is the default of an unset Error, while the commands fall back to
        /// Undefined for exceptions they do not recognize.
        /// </summary>
        [EnumMember]
        None,

        [EnumMember]
        Undefined,

        [EnumMember]
        Timeout,

        [EnumMember]
        Aborted,

        [EnumMember]
        Busy,

        [EnumMember]
        Cancel,

        [EnumMember]
        DeviceOut,

        [EnumMember]
        InsertedCard,

        [EnumMember]
        InProgress,

        [EnumMember]
        MessageFormat,

        [EnumMember]
        NotAllowed,

        [EnumMember]
        NotFound,

        [EnumMember]
        PaymentRestriction,

        [EnumMember]
        Refusal,

        [EnumMember]
        UnavailableDevice,

        [EnumMember]
        InvalidCard,

        [EnumMember]
        UnreachableHost,

        [EnumMember]
        WrongPin
    }
}

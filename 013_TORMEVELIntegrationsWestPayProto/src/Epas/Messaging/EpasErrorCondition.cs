/*
 * Lists the terminal's error codes, and each XmlEnum attribute gives the XML text for its member.
 * LoggedOut and UnavailableService have no same-named member in the public ErrorCondition,
 * WrongPIN differs from WrongPin only in case, and the numeric values do not line up, so
 * conversion must go by member rather than by number.
 */
using System.Xml.Serialization;
using TORMEVEL.Integrations.WestPay.Protocols.Results;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    internal enum EpasErrorCondition
    {
        /// <summary>
        /// None is member zero, so it is also the value left behind when parsing fails.
        /// </summary>
        [XmlEnum("EC_OK")]
        None,
        
        [XmlEnum("EC_ABORTED")]
        Aborted,
        
        [XmlEnum("EC_BUSY")]
        Busy,
        
        [XmlEnum("EC_CANCEL")]
        Cancel,
        
        [XmlEnum("EC_DEVICE_OUT")]
        DeviceOut,
        
        [XmlEnum("EC_INSERTED_CARD")]
        InsertedCard,
        
        [XmlEnum("EC_IN_PROGRESS")]
        InProgress,
        
        [XmlEnum("EC_LOGGED_OUT")]
        LoggedOut,

        [XmlEnum("EC_MESSAGE_FORMAT")]
        MessageFormat,
        
        [XmlEnum("EC_NOT_ALLOWED")]
        NotAllowed,
        
        [XmlEnum("EC_NOT_FOUND")]
        NotFound,
        
        [XmlEnum("EC_PAYMENT_RESTRICTION")]
        PaymentRestriction,
        
        [XmlEnum("EC_REFUSAL")]
        Refusal,
        
        [XmlEnum("EC_UNAVAILABLE_DEVICE")]
        UnavailableDevice,
        
        [XmlEnum("EC_UNAVAILABLE_SERVICE")]
        UnavailableService,

        [XmlEnum("EC_INVALID_CARD")]
        InvalidCard,

        [XmlEnum("EC_UNREACHABLE_HOST")]
        UnreachableHost,

        [XmlEnum("EC_WRONG_PIN")]
        WrongPIN,
    }
}

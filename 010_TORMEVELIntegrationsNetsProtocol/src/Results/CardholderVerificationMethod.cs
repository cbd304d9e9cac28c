/*
 * How the cardholder was verified, serialized by member name. Unknown is the zero default and is
 * distinct from None and Failed.
 */
using System.Runtime.Serialization;

namespace TORMEVEL.Integrations.Nets.Protocols.Results
{
    [DataContract(Name = "CardholderVerificationMethod")]
    public enum CardholderVerificationMethod
    {
        [EnumMember] Unknown,
        [EnumMember] Signature,
        [EnumMember] Pin,
        [EnumMember] SignatureAndPin,
        [EnumMember] NoCvmRequired,
        [EnumMember] None,
        [EnumMember] Failed,
    }
}

/*
 * Error conditions that command results report, serialized by member name under the contract name
 * ErrorCondition.
 */
using System.Runtime.Serialization;

namespace TORMEVEL.Integrations.Nets.Protocols.Results
{
    [DataContract(Name = "ErrorCondition")]
    public enum ErrorCondition
    {
        /// <summary>
        /// None is zero, so a default result reports no error. StatusUpdateCommand falls back to
        /// Undefined for exceptions it does not recognize.
        /// </summary>
        [EnumMember] None,
        [EnumMember] Undefined,
        [EnumMember] Timeout,
        [EnumMember] Aborted,
        [EnumMember] Busy,
        [EnumMember] Cancel,
        [EnumMember] DeviceOut,
        [EnumMember] InsertedCard,
        [EnumMember] InProgress,
        [EnumMember] MessageFormat,
        [EnumMember] NotAllowed,
        [EnumMember] NotFound,
        [EnumMember] PaymentRestriction,
        [EnumMember] Refusal,
        [EnumMember] UnavailableDevice,
        [EnumMember] InvalidCard,
        [EnumMember] UnreachableHost,
        [EnumMember] WrongPin
    }
}

/*
 * Command failure kinds, serialized through a data contract named CommandErrorType. UNKNOWN is
 * zero and therefore the default value.
 */
using System.Runtime.Serialization;

namespace TORMEVEL.Integrations.Nets.Protocols
{
    [DataContract(Name = "CommandErrorType")]
    public enum CommandErrorType
    {
        [EnumMember]
        UNKNOWN,
        [EnumMember]
        RESPONSE_TIMEOUT,
        [EnumMember]
        CMD_ERROR,
        [EnumMember]
        TERM_DISCONNECTED,
        [EnumMember]
        TERM_BUSY,
        [EnumMember]
        CARD_INSERTED,
    }
}

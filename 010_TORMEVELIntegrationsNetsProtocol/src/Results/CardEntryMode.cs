/*
 * How a card was presented to the terminal, serialized by member name. Unknown is zero and thus
 * the default.
 */
using System.Runtime.Serialization;

namespace TORMEVEL.Integrations.Nets.Protocols.Results
{
    [DataContract(Name = "CardEntryMode")]
    public enum CardEntryMode
    {
        [EnumMember] Unknown,
        [EnumMember] MagneticStripe,
        [EnumMember] Chip,
        [EnumMember] Contactless,
        [EnumMember] EnteredManually
    }
}

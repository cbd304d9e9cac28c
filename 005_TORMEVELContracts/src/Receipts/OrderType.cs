/*
 * Explicit numbers keep each order type's integer value fixed, and NotSet = 0 matches the default
 * of an unassigned field.
 */
using System.Runtime.Serialization;

namespace TORMEVEL.Contracts.Receipts
{
    [DataContract]
    public enum OrderType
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
        KioskEatIn = 6
    }
}

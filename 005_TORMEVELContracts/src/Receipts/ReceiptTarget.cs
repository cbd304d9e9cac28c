/*
 * Lists where a receipt can be sent; explicit numbers keep each target's integer value stable.
 */
using System.Runtime.Serialization;
namespace TORMEVEL.Contracts.Receipts
{
    [DataContract]
    public enum ReceiptTarget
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
        Restaurant = 4
    }
}

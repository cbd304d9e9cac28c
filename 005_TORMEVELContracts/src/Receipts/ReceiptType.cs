/*
 * Receipt kinds; their explicit numbers keep the integer values stable.
 */
using System.Runtime.Serialization;

namespace TORMEVEL.Contracts.Receipts
{
    [DataContract]
    public enum ReceiptType
    {
        [EnumMember]
        OrderConfirmation = 0,
        [EnumMember]
        CashReceipt = 1,
        [EnumMember]
        Fiscal = 2
    }
}

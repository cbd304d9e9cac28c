/*
 * Payload-free message whose meaning rests entirely on its type name.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
    public class PurchaseStoppedMessage : KioskMessageBase
    {
    }
}

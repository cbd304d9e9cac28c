/*
 * Payload-free message where the type name alone signals the event.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
    public class PurchaseStartedMessage : KioskMessageBase
    {
    }
}

/*
 * Empty message whose MessageTypeName is its whole content.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
    public class PongMessage : KioskMessageBase
    {
    }
}

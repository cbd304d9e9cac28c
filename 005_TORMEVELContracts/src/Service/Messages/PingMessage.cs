/*
 * Empty message identified only by its inherited MessageTypeName.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
    public class PingMessage : KioskMessageBase
    {
    }
}

/*
 * Carries no payload; receivers tell it apart by MessageTypeName alone.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
	public class GetShellProcessInfoMessage : KioskMessageBase
	{
	}

}

/*
 * Carries nothing beyond the type name set by KioskMessageBase.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
	public class RestartKioskMessage : KioskMessageBase
	{
	}
}

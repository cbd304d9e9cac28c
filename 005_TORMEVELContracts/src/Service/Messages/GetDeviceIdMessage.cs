/*
 * Request with no payload; only its inherited MessageTypeName tells it apart.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
	public class GetDeviceIdMessage : KioskMessageBase
	{
	}
}

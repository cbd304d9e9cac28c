/*
 * Carries one device id string and its inherited type name.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
	public class DeviceIdMessage : KioskMessageBase
	{
		public string DeviceId { get; set; }
	}
}

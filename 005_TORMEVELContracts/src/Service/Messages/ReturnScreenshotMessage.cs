/*
 * Carries screenshot bytes in a public field, not a property.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
	public class ReturnScreenshotMessage : KioskMessageBase
	{
		public byte[] ImageBytes;
	}
}

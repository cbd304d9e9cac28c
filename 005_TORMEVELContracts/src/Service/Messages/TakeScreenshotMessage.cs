/*
 * No payload; the MessageTypeName set by the base constructor identifies it.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
	public class TakeScreenshotMessage : KioskMessageBase
	{
	}
}

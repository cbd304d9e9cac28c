/*
 * Wraps one ShellProcessInfo in a public field, not a property.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
	public class ShellProcessInfoMessage : KioskMessageBase
	{
		public ShellProcessInfo shellProcessInfo;
	}
}

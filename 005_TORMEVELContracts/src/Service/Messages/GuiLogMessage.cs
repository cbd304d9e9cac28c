/*
 * Carries a log line as free-text severity and message strings.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
	public class GuiLogMessage : KioskMessageBase
	{
		public string Severity { get; set; }
		public string Message { get; set; }
	}
}

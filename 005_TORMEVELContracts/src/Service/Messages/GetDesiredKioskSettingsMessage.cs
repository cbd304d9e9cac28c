/*
 * Requests desired settings; the shell version is optional, null by default, and read-only after
 * construction.
 */
namespace TORMEVEL.Contracts.Service.Messages
{
	public class GetDesiredKioskSettingsMessage : KioskMessageBase
	{
		public GetDesiredKioskSettingsMessage(string shellVersion=null)
		{
			this.shellVersion = shellVersion;
		}

		public string shellVersion { get; private set; }
	}
}

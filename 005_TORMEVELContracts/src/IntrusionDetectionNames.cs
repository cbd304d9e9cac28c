/*
 * Holds the one named intrusion detector value, BoxSwitch.
 */
namespace TORMEVEL.Contracts
{
	public class IntrusionDetectionNames
	{
		public const string BoxSwitch = "BoxSwitch";
	}
}

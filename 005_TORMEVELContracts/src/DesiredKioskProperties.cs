namespace TORMEVEL.Contracts
{
	/// <summary>
	/// A device's desired properties as KioskData carries them; nothing reads their members here.
	/// </summary>
	public class DesiredKioskProperties
	{
	}
}

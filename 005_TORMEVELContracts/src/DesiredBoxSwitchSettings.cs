using System.Collections.Generic;

namespace TORMEVEL.Contracts
{
	/// <summary>
	/// Box (door) switch on a serial port: found by scanning the ports other than ExcludePorts, or fixed
	/// to ComPort; polled every Interval ms.
	/// </summary>
	public class DesiredBoxSwitchSettings
	{
		public const string IoTHubPropertyName = "BoxSwitchSettings";

		public DesiredBoxSwitchSettings()
		{
			Interval = 60000;
			AutoDetectComPort = true;
			ExcludePorts = new List<string>();
		}

		public int Interval { get; set; }
		public bool AutoDetectComPort { get; set; }
		public List<string> ExcludePorts { get; set; }
		public string ComPort { get; set; }
	}
}

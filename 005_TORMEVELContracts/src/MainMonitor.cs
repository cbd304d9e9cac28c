namespace TORMEVEL.Contracts
{
	/// <summary>
	/// The RENVIDEX main monitor; ChildMonitorsJson holds a JSON array of ChildMonitor entries.
	/// </summary>
	public class MainMonitor
	{
		public string Name { get; set; }
		public long Interval { get; set; }
		public string ChildMonitorsJson { get; set; }
	}
}

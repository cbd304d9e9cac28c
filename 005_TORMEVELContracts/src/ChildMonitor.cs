/*
 * Settable record pairing a monitor name with its interval and class name.
 */
namespace TORMEVEL.Contracts
{
	public class ChildMonitor
	{
		public string Name { get; set; }
		public long Interval { get; set; }
		public string ClassName { get; set; }
		
	}
}

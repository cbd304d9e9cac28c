namespace TORMEVEL.Contracts
{
	/// <summary>
	/// Barcode scanner: Name is the driver (Gryphon, Opticon, Zebra or DSM0400), Port its serial port.
	/// </summary>
	public class ScannerSettings
	{
		public string Name { get; set; }
		public string Port { get; set; }
	}
}

namespace TORMEVEL.Contracts
{
	/// <summary>
	/// Values accepted for PinpadName; RENVIDEX is the default.
	/// </summary>
	public class PinpadNames
	{
		public const string ChipDNA = "ChipDNA";
		public const string RENVIDEX = "RENVIDEX";
		public const string Fake = "Fake";
		public const string Adyen = "Adyen";
		public const string Planet = "Planet";
		public const string WestPay = "WestPay";
		public const string Nets = "Nets";
	}
}

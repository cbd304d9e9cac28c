/*
 * Holds the ChipDNA client settings as a tree: identifiers at the top, terminal settings with
 * their payment device, and a TMS server entry. TransactionRequestHandler reads only
 * Terminal.TerminalId and pairs it with its fixed loopback address and port.
 */
namespace TORMEVEL.Contracts
{
	/// <summary>
	/// ChipDNA server configuration read from the "ChipDna" property and reported back once written.
	/// </summary>
	public class ChipDnaSettings
	{
		public const string IoTHubPropertyName = "ChipDna";

		public string SettingsId { get; set; }
		public string ApplicationIdentifier { get; set; }
		public TerminalSettings Terminal { get; set; }
		public TmsServerSettings TmsServer { get; set; }

		public class TerminalSettings
		{
			public string TerminalId { get; set; }
			public string TransactionKey { get; set; }
			public PaymentDeviceSettings PaymentDevice { get; set; }
		}

		public class PaymentDeviceSettings
		{
			/// <summary>
			/// Device values stay strings here; any parsing happens in the code that uses them.
			/// </summary>
			public string BaudRate { get; set; }
			public string Id { get; set; }
			public string Model { get; set; }
			public string Port { get; set; }
			public string Protocol { get; set; }
			public string StandbyMessage { get; set; }
		}

		public class TmsServerSettings
		{
			public string Url { get; set; }
			public int Timeout { get; set; }
		}
	}
}

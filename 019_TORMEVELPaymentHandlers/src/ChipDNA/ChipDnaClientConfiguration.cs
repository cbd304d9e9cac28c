/*
 * Holds the terminal id, server address and port passed to each ClientHelper.
 */
namespace TORMEVEL.PaymentHandlers.ChipDNA
{
	public class ChipDnaClientConfiguration
	{
		public string ServerAddress { get; set; }
		public int ServerPort { get; set; }
		public string TerminalId { get; set; }
	}
}

/*
 * Free-text receipt sections: header, footer, end notes and customer information.
 */
namespace TORMEVEL.Contracts
{
	public class ReceiptSettings
	{
		public string Header { get; set; }
		public string Footer { get; set; }
		public string EndNotes { get; set; }
		public string CustomerInfo { get; set; }
	}
}

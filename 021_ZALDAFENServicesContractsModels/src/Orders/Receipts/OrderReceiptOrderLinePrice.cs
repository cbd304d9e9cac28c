/*
 * Price of a single receipt line with one VAT entry.
 */
namespace ZALDAFEN.Services.Core.Order.Receipts
{
	public class OrderReceiptOrderLinePrice
	{
		public long Gross { get; set; }
		public long Net { get; set; }
		public OrderReceiptVat Vat { get; set; }
	}
}

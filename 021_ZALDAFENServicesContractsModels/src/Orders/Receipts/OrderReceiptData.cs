/*
 * Receipt for a whole order: total price, line items, and the currency code with its decimal
 * digits.
 */
namespace ZALDAFEN.Services.Core.Order.Receipts
{
	public class OrderReceiptData
	{
		public OrderReceiptMultipleOrderLinePrice TotalPrice { get; set; }
		public OrderReceiptOrderLine[] OrderLines { get; set; }
		public string CurrencyIsoCode { get; set; }
		public int CurrencyDecimalDigits { get; set; }
	}
}

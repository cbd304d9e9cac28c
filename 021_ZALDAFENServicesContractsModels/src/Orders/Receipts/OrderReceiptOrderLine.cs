/*
 * One receipt line: it may nest sub-lines and has its own price, a total price, an optional
 * quantity, product references and a display type.
 */
namespace ZALDAFEN.Services.Core.Order.Receipts
{
	public class OrderReceiptOrderLine
	{
		public string Title { get; set; }
		public OrderReceiptOrderLine[] OrderLines { get; set; }
		public OrderReceiptOrderLinePrice LinePrice { get; set; }
		public OrderReceiptMultipleOrderLinePrice TotalPrice { get; set; }
		public int? Quantity { get; set; }
		public ReceiptProductRefDictionary ReceiptProductRefs { get; set; }
		public OrderReceiptOrderLineDisplayType DisplayType { get; set; }
	}
}

/*
 * VAT amount for one VAT type, held as a value type.
 */
namespace ZALDAFEN.Services.Core.Order.Receipts
{
	public struct OrderReceiptVat
	{
		public string VatType { get; set; }
		public long Amount { get; set; }
	}
}

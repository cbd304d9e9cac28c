/*
 * Carries the outcome of a payment reservation. The handlers shown fill only the card scheme,
 * expiry, masked number, authorisation time, total amount and transaction reference, and leave the
 * rest unset.
 */
namespace TORMEVEL.PaymentHandlers
{
	public class PaymentReservationResult
	{
		public string TerminalId { get; set; }
		public string SiteId { get; set; }
		public string MaskedCardNumber { get; set; }
		public string CardIssuer { get; set; }
		public string ExpiryDate { get; set; }
		public string PaymentAuthDateTime { get; set; }
		/// <summary>
		/// Held in major units, for example 12.50.
		/// </summary>
		public decimal TotalAmount { get; set; }
		public string TransactionReference { get; set; }
		public string VerificationMethod { get; set; }
		public string Aid { get; set; }
		public string Tvr { get; set; }
		public string Tsi { get; set; }
		public string Tcc { get; set; }
		public string ResponseCode { get; set; }
		public string CardEntryMode { get; set; }
		public string TransactionToken { get; set; }
		public string TransactionReceipt { get; set; }
	}
}

/*
 * Payment record: amount, transaction fee, currency code, the method used and the transaction id.
 */
using ZALDAFEN.Services.Contracts.Models.Payment;

namespace ZALDAFEN.Services.Contracts.Models.Payment
{
	public class Payment
	{
		public decimal Amount { get; set; }

		public decimal TransactionFee { get; set; }

		public string Currency { get; set; }

		public PaymentMethodBase PaymentMethod { get; set; }

		public string TransactionId { get; set; }
	}
}

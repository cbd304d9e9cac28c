namespace ZALDAFEN.Services.Contracts.Models.Payment
{
	using ZALDAFEN.Services.Contracts.Models.Orders;

	/// <summary>
	/// Representation of credit card payment profile. The user is allowed to store multiple cards.
	/// Object is ready for serialization.
	/// </summary>
	public class ChipDnaPaymentMethod : PaymentMethodBase
	{
		/// <summary>
		/// Gets the payment service provider.
		/// </summary>
		public override PaymentServiceProvider Provider => PaymentServiceProvider.ChipDna;

		/// <summary>
		/// Initializes a new instance of the <see cref="ChipDnaPaymentMethod" /> class.
		/// </summary>
		public ChipDnaPaymentMethod() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="ChipDnaPaymentMethod" /> class using card issuer and masked card number.
		/// </summary>
		/// <param name="cardIssuer"></param>
		/// <param name="maskedCardNumber"></param>
		public ChipDnaPaymentMethod(CardIssuer cardIssuer, string maskedCardNumber) : this()
		{
			// Issuer and MaskedCardNumber are set here. TransactionReference, ExpiryDate and
			// PaymentAuthDateTime stay null until assigned. Issuer is not defaulted to
			// NotApplicable, unlike the invoice and PayPal methods, because a real card issuer is
			// expected.
			this.Issuer = cardIssuer;
			this.MaskedCardNumber = maskedCardNumber;
		}

		/// <summary>
		/// The credit card number masked with * characters for digits for security and privacy reasons.
		/// </summary>
		public string MaskedCardNumber { get; set; }

		/// <summary>
		/// Transaction reference on the customer's bank statement. Typically Ref1 if available, otherwise merchant account name.
		/// </summary>
		public string TransactionReference { get; set; }

		/// <summary>
		/// Card expiry date formatted MM/YY.
		/// </summary>
		public string ExpiryDate { get; set; }

		/// <summary>
		/// Details (formatted string) of the payment transaction. Format: yyyyMMddHHmmss
		/// </summary>
		public string PaymentAuthDateTime { get; set; }
	}
}

namespace ZALDAFEN.Services.Contracts.Models.Payment
{
	using ZALDAFEN.Services.Contracts.Models.Orders;

	/// <summary>
	/// Representation of NetAxept payment profile. The user is allowed to store multiple cards.
	/// Object is ready for serialization.
	/// </summary>
	public class NetAxeptPaymentMethod : PaymentMethodBase
	{
		/// <summary>
		/// Gets the payment service provider.
		/// </summary>
		public override PaymentServiceProvider Provider => PaymentServiceProvider.NetAxept;

		/// <summary>
		/// Initializes a new instance of the <see cref="NetAxeptPaymentMethod" /> class.
		/// </summary>
		public NetAxeptPaymentMethod()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NetAxeptPaymentMethod" /> class using card details and recurring token.
		/// </summary>
		/// <param name="cardIssuer"></param>
		/// <param name="recurringToken"></param>
		/// <param name="maskedCardNumber"></param>
		/// <param name="expiryDate"></param>
		/// <param name="issuerId"></param>
		/// <param name="issuerCountry"></param>
		/// <param name="paymentMethod"></param>
		/// <param name="authorizationId"></param>
		public NetAxeptPaymentMethod(
			CardIssuer cardIssuer, 
			string recurringToken, 
			string maskedCardNumber, 
			string expiryDate,
			string issuerId,
			string issuerCountry,
			string paymentMethod,
			string authorizationId) : this()
		{
			// Chains to the empty constructor and then copies every card detail. Argument order
			// differs from property order, so check the parameter names when editing.
			this.Issuer = cardIssuer;
			this.RecurringToken = recurringToken;
			this.MaskedCardNumber = maskedCardNumber;
			this.AuthorizationId = authorizationId;
			this.ExpiryDate = expiryDate;
			this.IssuerCountry = issuerCountry;
			this.PaymentMethod = paymentMethod;
			this.IssuerId = issuerId;
		}

		/// <summary>
		/// Token used to charge the stored card again without new card entry.
		/// </summary>
		public string RecurringToken { get; set; }

		/// <summary>
		/// The credit card number masked with * characters for digits for security and privacy reasons.
		/// </summary>
		public string MaskedCardNumber { get; set; }

		/// <summary>
		/// Unique BBS transaction id returned by NetAxept. Used e.g. for disputes.
		/// </summary>
		public string AuthorizationId { get; set; }

		/// <summary>
		/// Card expiry date formatted MMYY.
		/// </summary>
		public string ExpiryDate { get; set; }

		/// <summary>
		/// Card issuer country provided by NetAxept.
		/// </summary>
		public string IssuerCountry { get; set; }

		/// <summary>
		/// Card payment method provided by NetAxept.
		/// </summary>
		public string PaymentMethod { get; set; }

		/// <summary>
		/// Card issuer id provided by NetAxept.
		/// </summary>
		public string IssuerId { get; set; }

		/// <summary>
		/// Appends the masked number to the base text, for example "NetAxeptPaymentMethod
		/// [NetAxept:Visa] - (****1234)".
		/// </summary>
		public override string ToString()
		{
			return base.ToString() + $" - ({this.MaskedCardNumber})";
		}
	}
}

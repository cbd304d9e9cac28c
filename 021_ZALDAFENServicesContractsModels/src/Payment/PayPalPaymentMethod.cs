using ZALDAFEN.Services.Contracts.Models.Orders;

namespace ZALDAFEN.Services.Contracts.Models.Payment
{
	/// <summary>
	/// Representation of PayPal payment profile.
	/// Object is ready for serialization.
	/// </summary>
	public class PayPalPaymentMethod : PaymentMethodBase
	{
		/// <summary>
		/// Gets the payment service provider.
		/// </summary>
		public override PaymentServiceProvider Provider => PaymentServiceProvider.PayPal;

		/// <summary>
		/// Initializes a new instance of the <see cref="PayPalPaymentMethod" /> class.
		/// </summary>
		public PayPalPaymentMethod()
		{
			// PayPal involves no card, so the issuer defaults to not applicable. The other
			// constructor chains here to inherit this.
			this.Issuer = CardIssuer.NotApplicable;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PayPalPaymentMethod" /> class using user's id and optional PayPal recurring token.
		/// </summary>
		/// <param name="username"></param>
		/// <param name="recurringToken"></param>
		public PayPalPaymentMethod(
			string username, 
			string recurringToken) : this()
		{
			// The recurring token may be null when no stored agreement exists. Email is not set
			// here.
			this.Username = username;
			this.RecurringToken = recurringToken;
		}

		/// <summary>
		/// Payment username that is preferably tied with the payment service provider id of the user.
		/// This is the nonubique identifier of the user at PayPal, such as the email address.
		/// </summary>
		public string Username { get; set; }

		/// <summary>
		/// PayPal recurring token.
		/// </summary>
		public string RecurringToken { get; set; }

		public string Email { get; set; }

		public override string ToString()
		{
			return base.ToString() + $" - ({this.Username})";
		}
	}
}

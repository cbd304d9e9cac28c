namespace ZALDAFEN.Services.Contracts.Models.Payment
{
	/// <summary>
	/// The customer pays for the order when the food is ready, 
	/// but before actual pickup time or DriveThru has a pay witndow.
	/// Object is ready for serialization.
	/// </summary>
	public class PayAtPickupPaymentMethod : PaymentMethodBase
	{
		/// <summary>
		/// Gets the payment service provider.
		/// </summary>
		public override PaymentServiceProvider Provider => PaymentServiceProvider.PayAtPickup;

		/// <summary>
		/// Initializes a new instance of the <see cref="PayAtPickupPaymentMethod" /> class.
		/// </summary>
		public PayAtPickupPaymentMethod()
		{
		}
	}
}

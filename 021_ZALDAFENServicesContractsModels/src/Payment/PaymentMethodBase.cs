/*
 * Abstract base for payment methods, where each subclass fixes its Provider. The KnownType list
 * serves data-contract serialization of the concrete subclasses, and Newtonsoft JSON handles this
 * type through KnownTypeConverter. PaidOrder reads Provider to decide whether an order counts as
 * paid.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;
using ZALDAFEN.Services.Contracts.Models.Orders;
using ZALDAFEN.Services.Contracts.Tools.Converters;


namespace ZALDAFEN.Services.Contracts.Models.Payment
{
	/// <summary>
	/// Payment method base class.
	/// </summary>
	[KnownType(typeof(PayPalPaymentMethod))]
	[KnownType(typeof(NetAxeptPaymentMethod))]
	[KnownType(typeof(InvoicePaymentMethod))]
	[KnownType(typeof(PayAtPickupPaymentMethod))]
	[KnownType(typeof(ChipDnaPaymentMethod))]
	[JsonConverter(typeof(KnownTypeConverter<PaymentMethodBase>))]
	public abstract class PaymentMethodBase : IPaymentMethod
	{
		public string Id { get; set; }

		/// <summary>
		/// Gets the payment service provider.
		/// </summary>
		public abstract PaymentServiceProvider Provider { get; }

		/// <summary>
		/// Issuer the card.
		/// </summary>
		public CardIssuer Issuer { get; set; }

		/// <summary>
		/// Prints the concrete type, provider and issuer, as in PayPalPaymentMethod
		/// [PayPal:NotApplicable]; several subclasses append their own detail.
		/// </summary>
		public override string ToString()
		{
			return $"{GetType().Name} [{this.Provider}:{this.Issuer}]";
		}
	}
}

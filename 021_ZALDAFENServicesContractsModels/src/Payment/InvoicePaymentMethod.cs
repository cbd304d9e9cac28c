using System;
using ZALDAFEN.Services.Contracts.Models.Orders;

namespace ZALDAFEN.Services.Contracts.Models.Payment
{
	/// <summary>
	/// Representation of invoice payment profile.
	/// Object is ready for serialization.
	/// </summary>
	public class InvoicePaymentMethod : PaymentMethodBase
	{
		/// <summary>
		/// Gets the payment service provider.
		/// </summary>
		public override PaymentServiceProvider Provider => PaymentServiceProvider.Invoice;

		/// <summary>
		/// Initializes a new instance of the <see cref="InvoicePaymentMethod" /> class.
		/// </summary>
		public InvoicePaymentMethod()
		{
			// Invoices involve no card, so the parameterless constructor marks the issuer as not
			// applicable.
			this.Issuer = CardIssuer.NotApplicable;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="InvoicePaymentMethod" /> class using id, name and invoicing system details.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="name"></param>
		/// <param name="invoicingSystemId"></param>
		/// <param name="invoicingSystemPaymentMethodId"></param>
		public InvoicePaymentMethod(
			string id, 
			string name, 
			string invoicingSystemId, 
			string invoicingSystemPaymentMethodId)
		{
			// This overload does not chain to this(), so Issuer keeps the enum's default value
			// rather than NotApplicable. Callers that rely on NotApplicable must use the
			// parameterless constructor or set Issuer themselves.
			this.Id = id;
			this.Name = name;
			this.InvoicingSystemId = invoicingSystemId;
			this.InvoicingSystemPaymentMethodId = invoicingSystemPaymentMethodId;
		}

		/// <summary>
		/// Name of the invoicing system provider.
		/// </summary>
		public string InvoicingSystemId { get; set; }

		/// <summary>
		/// Payment method id from the invoicing system.
		/// </summary>
		public string InvoicingSystemPaymentMethodId { get; set; }

		/// <summary>
		/// Non unique name of the payment type given from the customer
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Output extends the base text, for example "InvoicePaymentMethod [Invoice:NotApplicable]
		/// - Name - methodId". A null Name or id formats as an empty string.
		/// </summary>
		public override string ToString()
		{
			return base.ToString() + string.Format(" - {0} - {1}", this.Name, this.InvoicingSystemPaymentMethodId);
		}
	}
}

/*
 * Order stage that adds payment, receipt data and pickup times to the base order. The full
 * constructor passes the shared data to BaseOrder and then sets the Paid flag according to the
 * payment provider. PlacedOrder calls this constructor when promoting a paid order, so the same
 * rule runs again there.
 */
using System;
using System.Collections.Generic;
using ZALDAFEN.Services.Contracts.Models.Menus;
using ZALDAFEN.Services.Core.Order.Receipts;
using ZALDAFEN.Services.Contracts.Models.Payment;
using ZALDAFEN.Services.Contracts.Models.Stores;
using ZALDAFEN.Services.Contracts.Models.Users;
using ZALDAFEN.Services.Contracts.Models.Vouchers;

namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	using Products;
	using Payment = ZALDAFEN.Services.Contracts.Models.Payment.Payment;

	/// <summary>
	/// Representation of place an order.
	/// </summary>
	public class PaidOrder : BaseOrder
	{
		public DateTimeOffset? CustomerDesiredPickupTime { get; set; }

		public DateTimeOffset DesiredPickupTime { get; set; }

		public Payment Payment { get; set; }

		public OrderReceiptData OrderReceiptData { get; set; }

		public PaidOrder()
		{
		}

		public PaidOrder(
			UserInfo user,
			Store store,
			DateTimeOffset createDate,
			OrderClass orderClass,
			List<IBaseProduct> products,
			Address deliveryAddress,
			string comment,
			Payment payment,
			OrderReceiptData orderReceiptData,
			DateTimeOffset desiredPickupTime,
			OrderRefDictionary orderRefs,
			string uiCultureCode,
			string menuCultureCode,
			OrderState state)
			: base(
				user,
				store,
				createDate,
				orderClass,
				products,
				deliveryAddress,
				comment,
				orderRefs,
				uiCultureCode,
				menuCultureCode,
				state)
		{
			this.Payment = payment;
			this.OrderReceiptData = orderReceiptData;
			this.DesiredPickupTime = desiredPickupTime;

			// Every provider except pay-at-pickup marks the order paid: a PayPal method adds Paid,
			// while pay-at-pickup leaves State unchanged. Both payment and its PaymentMethod must
			// be non-null, or this line throws.
			if (payment.PaymentMethod.Provider != PaymentServiceProvider.PayAtPickup)
			{
				this.State |= OrderState.Paid;
			}
		}

		public override string ToString() => $"{base.ToString()}(State: {this.State})";
	}
}

/*
 * Order stage after placement: a paid order plus the identifiers, times and references from a
 * placement result. Promotion copies the paid order's data through PaidOrder's constructor, which
 * reapplies the Paid rule, and then adds the Placed flag. Canceled and closed orders are built
 * from a placed order in the same way.
 */
using System;
using ZALDAFEN.Services.Contracts.Models.Loyalty;
using ZALDAFEN.Services.Contracts.Models.Menus;
using ZALDAFEN.Services.Core.Order.Receipts;
using ZALDAFEN.Services.Contracts.Models.Payment;
using ZALDAFEN.Services.Contracts.Models.Stores;
using ZALDAFEN.Services.Contracts.Models.Users;
using ZALDAFEN.Services.Contracts.Models.Vouchers;

namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	using Products;

	/// <summary>
	/// Representation of a placed order.
	/// </summary>
	public class PlacedOrder : PaidOrder
	{
		public int OrderId { get; set; }

		public string CheckNumber { get; set; }

		public string CheckSequenceNumber { get; set; }

		public string DeliveryReference { get; set; }

		public TimeSpan? DeliveryDuration { get; set; }

		public DateTimeOffset EstimatedPickupTime { get; set; }

		public DateTimeOffset DatePlaced { get; set; }

		public DateTimeOffset CancelableUntil { get; set; }

		public PlacedOrder()
		{
			this.State |= OrderState.Placed;
		}

		/// <summary>
		/// State is carried over from the source order and ORed with Placed, so earlier flags such
		/// as Paid survive.
		/// </summary>
		public PlacedOrder(
			PaidOrder order,
			int orderId,
			string checkNumber,
			string checkSequenceNumber,
			string deliveryReference,
			TimeSpan? deliveryDuration,
			DateTimeOffset estimatedPickupTime,
			DateTimeOffset datePlaced,
			DateTimeOffset cancelableUntil,
			OrderRefDictionary orderRefs)
			: base(
				order.User,
				order.Store,
				order.CreateDate,
				order.Class,
				order.Products,
				order.DeliveryAddress,
				order.Comment,
				order.Payment,
				order.OrderReceiptData,
				order.DesiredPickupTime,
				orderRefs,
				order.UICultureCode,
				order.MenuCultureCode,
				order.State)
		{
			this.OrderId = orderId;
			this.CheckNumber = checkNumber;
			this.CheckSequenceNumber = checkSequenceNumber;
			this.DeliveryReference = deliveryReference;
			this.DeliveryDuration = deliveryDuration;
			this.EstimatedPickupTime = estimatedPickupTime;
			this.DatePlaced = datePlaced;
			this.State |= OrderState.Placed;
			this.CancelableUntil = cancelableUntil;
		}

		/// <summary>
		/// DeliveryDuration enters the chained constructor as null and is then set from the result
		/// in the body.
		/// </summary>
		public PlacedOrder(
			PaidOrder order, 
			PlaceOrderResult res) 
			: this(
				order, 
				res.OrderId, 
				res.CheckNumber, 
				res.CheckSequenceNumber, 
				res.DeliveryReference, 
				null, 
				res.EstimatedPickupTime, 
				res.DatePlaced, 
				res.CancelableUntil, 
				order.OrderRefs)
		{
			this.DeliveryDuration = res.DeliveryDuration;
			this.DeliveryReference = res.DeliveryReference;
			// The refs are copied into a new dictionary, so the source order's map is left
			// unchanged; order.OrderRefs must be non-null. Because the copy is built from another
			// dictionary, it uses the default case-sensitive comparer. Result refs then overwrite
			// matching keys: source {a:1} and result {a:2, b:3} give {a:2, b:3}.
			this.OrderRefs = new OrderRefDictionary(order.OrderRefs);
			if (res.OrderRefs != null)
			{
				foreach (var p in res.OrderRefs)
				{
					this.OrderRefs[p.Key] = p.Value;
				}
			}
		}

		/// <summary>
		/// Converts EstimatedPickupTime to local store time. Throws if no
		/// store is set.
		/// </summary>
		public DateTimeOffset GetEstimatedPickupTimeInLocalStoreTime()
		{
			if (this.Store == null)
			{
				throw new ArgumentException("Store is not set on order");
			}
			return this.Store.ConvertToLocalStoreTime(this.EstimatedPickupTime);
		}
	}
}

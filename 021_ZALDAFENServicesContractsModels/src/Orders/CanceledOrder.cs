/*
 * Placed order in its canceled stage, rebuilt from an existing placed order through the
 * PlacedOrder constructor. DateCanceled comes from the cancel result, falling back to the default
 * DateTimeOffset when the result has none, and the Canceled flag is added to the inherited state.
 */
using System;

namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	public class CanceledOrder : PlacedOrder
	{
		/// <summary>
		/// Indicates when the order was cancelled.
		/// </summary>
		public DateTimeOffset DateCanceled { get; set; }

		public CanceledOrder()
		{
			this.State |= OrderState.Canceled;
		}

		public CanceledOrder(
			PlacedOrder order,
			CancelOrderResult cancelOrderResult)
			: base(
				order,
				order.OrderId,
				order.CheckNumber,
				order.CheckSequenceNumber,
				order.DeliveryReference,
				order.DeliveryDuration,
				order.EstimatedPickupTime,
				order.DatePlaced,
				order.CancelableUntil,
				order.OrderRefs)
		{
			this.DateCanceled = cancelOrderResult.DateCanceled.GetValueOrDefault();
			this.State |= OrderState.Canceled;
		}
	}
}

/*
 * Placed order in its closed stage. The copy constructor rebuilds the placed data from the source
 * order, sets DateClosed from the result (the default DateTimeOffset if it carries none, as a
 * failed result does) and adds the Closed flag.
 */
using System;

namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	public class ClosedOrder : PlacedOrder
	{
		/// <summary>
		/// Indicates when the order is possible to close.
		/// </summary>
		public DateTimeOffset DateClosed { get; set; }

		public ClosedOrder()
		{
			this.State |= OrderState.Closed;
		}

		public ClosedOrder(
			PlacedOrder order,
			CloseOrderResult closeOrderResult)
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
			this.DateClosed = closeOrderResult.DateClosed.GetValueOrDefault();
			this.State |= OrderState.Closed;
		}
	}
}

/*
 * Outcome of placing an order, carrying the identifiers and times assigned on success; PlacedOrder
 * consumes it to build the placed stage. Success fills every field and stores null errors. Failure
 * sets OrderId to -1, the strings and refs to null, and all three times to
 * DateTimeOffset.MinValue.
 */
using System;
using System.Collections.Generic;

namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	public class PlaceOrderResult : OrderResult
	{
		public int OrderId { get; }

		public string CheckNumber { get; }

		public string CheckSequenceNumber { get; }

		public DateTimeOffset EstimatedPickupTime { get; set; }

		public DateTimeOffset DatePlaced { get; }

		/// <summary>
		/// These settable members can be changed after construction, unlike OrderId, the check
		/// numbers and DatePlaced.
		/// </summary>
		public string DeliveryReference { get; set; }

		public TimeSpan? DeliveryDuration { get; set; }

		public DateTimeOffset CancelableUntil { get; set; }

		public OrderRefDictionary OrderRefs { get; set; }

		public PlaceOrderResult(
			ErrorType errorType,
			IEnumerable<string> errors,
			int orderId,
			string checkNumber,
			string checkSequenceNumber,
			string deliveryReference,
			TimeSpan? deliveryDuration,
			DateTimeOffset estimatedPickupTime,
			DateTimeOffset datePlaced,
			DateTimeOffset cancelableUntil,
			OrderRefDictionary orderRefs)
			: base(errorType, errors)
		{
			this.OrderId = orderId;
			this.CheckNumber = checkNumber;
			this.CheckSequenceNumber = checkSequenceNumber;
			this.DeliveryReference = deliveryReference;
			this.DeliveryDuration = deliveryDuration;
			this.EstimatedPickupTime = estimatedPickupTime;
			this.DatePlaced = datePlaced;
			this.CancelableUntil = cancelableUntil;
			this.OrderRefs = orderRefs;
		}

		public static PlaceOrderResult Success(
			int orderId,
			string checkNumber,
			string checkSequenceNumber,
			string deliveryReference,
			TimeSpan? deliveryDuration,
			DateTimeOffset estimatedPickupTime,
			DateTimeOffset datePlaced,
			DateTimeOffset cancelableUntil,
			OrderRefDictionary orderRefs)
		{
			return new PlaceOrderResult(
				ErrorType.Success, 
				null, 
				orderId, 
				checkNumber, 
				checkSequenceNumber, 
				deliveryReference, 
				deliveryDuration, 
				estimatedPickupTime, 
				datePlaced, 
				cancelableUntil, 
				orderRefs);
		}

		public static PlaceOrderResult Failure(ErrorType category)
		{
			// The message-less failure keeps an empty list, so Errors is non-null on this path.
			return new PlaceOrderResult(category, new List<string>(), -1, null, null, null, null, DateTimeOffset.MinValue, DateTimeOffset.MinValue, DateTimeOffset.MinValue, null);
		}

		/// <summary>
		/// The params array becomes Errors directly: a call with no messages binds to the overload
		/// above, and an explicit null stores null.
		/// </summary>
		public static PlaceOrderResult Failure(ErrorType category, params string[] errors)
		{
			return new PlaceOrderResult(category, errors, -1, null, null, null, null, DateTimeOffset.MinValue, DateTimeOffset.MinValue, DateTimeOffset.MinValue, null);
		}
	}
}

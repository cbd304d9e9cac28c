/*
 * Minimal identity of an order: store id, user id and creation time. StoreId and UserId are
 * virtual so subclasses such as BaseOrder can derive them from attached objects. The parameterless
 * constructor stamps CreateDate with the current UTC time.
 */
using System;

namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	/// <summary>
	/// Order identity containing identifying information for every and all orders.
	/// </summary>
	public class OrderIdentity : IOrder
	{
		virtual public int StoreId { get; set; }

		virtual public string UserId { get; set; }

		public DateTimeOffset CreateDate { get; set; }

		public OrderIdentity() => this.CreateDate = DateTimeOffset.UtcNow;

		public OrderIdentity(int storeId, string userId, DateTimeOffset createDate)
		{
			this.StoreId = storeId;
			this.UserId = userId;
			this.CreateDate = createDate;
		}

		public override string ToString()
		{
			return $"{this.GetType().Name} [{this.StoreId}:{this.UserId}:{this.CreateDate}]";
		}
	}
}

/*
 * Short status snapshot of an order: check numbers, delay and future flags, and timing fields;
 * only the auto-fire time may be absent.
 */
using System;

namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	public class BriefOrderStatus
	{
		public bool IsDelayed { get; set; }

		public bool IsFuture { get; set; }

		public long CheckNumber { get; set; }

		public long CheckSequenceNumber { get; set; }

		public DateTime? AutoFireTime { get; set; }

		public DateTime LastServiceTime { get; set; }

		public DateTimeOffset CreateDate { get; set; }
	}
}

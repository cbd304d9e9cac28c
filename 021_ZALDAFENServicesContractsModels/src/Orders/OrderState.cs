using System;

namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	/// <summary>
	/// Flags: an order collects them as it goes, for example Created, Paid, Placed.
	/// </summary>
	[Flags]
	public enum OrderState
	{
		Created = 1,
		Paid = 2,
		Placed = 4,
		Canceled = 8,
		Closed = 16
	}
}

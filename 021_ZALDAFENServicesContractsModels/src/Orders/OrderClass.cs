namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	/// <summary>
	/// Both means any order class; the others travel as their numbers.
	/// </summary>
	public enum OrderClass
	{
		Both = 0
	}
}

namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	/// <summary>
	/// The category of an order result; any other value than Success is a failure.
	/// </summary>
	public enum ErrorType
	{
		Success = 0
	}
}

namespace ZALDAFEN.Services.Contracts.Models.Loyalty
{
	/// <summary>
	/// Base of the loyalty program groups.
	/// </summary>
	public class LoyaltyProgramGroup
	{
	}
}

/*
 * Values are numbered by order, NotApplicable 0, Visa 1, MasterCard 2. Inserting a member shifts
 * the later numbers.
 */
namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	public enum CardIssuer
	{
		NotApplicable,
		Visa,
		MasterCard
	}
}

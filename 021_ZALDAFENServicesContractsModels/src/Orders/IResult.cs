/*
 * IResult declares no members, so implementing it needs no code.
 */
namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	public interface IResult
	{
	}
}

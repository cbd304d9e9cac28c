/*
 * IMenu declares no members, so implementing it needs no code.
 */
namespace ZALDAFEN.Services.Contracts.Models.Menus
{
	public interface IMenu
	{
	}
}

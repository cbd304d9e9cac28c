/*
 * It adds no members to IMenuItem, so implementing it needs no extra code.
 */
namespace ZALDAFEN.Services.Contracts.Models.Products
{
    public interface IMenuItemWithPrice : IMenuItem
    {
    }
}

/*
 * It adds no members to IBaseRule, so implementing it needs no extra code.
 */
namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    public interface IBaseProductRule : IBaseRule
    {
    }
}

/*
 * IGroup declares no members, and TKey has no constraint, so any key type fits.
 */
namespace ZALDAFEN.Services.Contracts.Models.Users.Groups
{
    public interface IGroup<TKey>
    {
    }
}

/*
 * Group identity whose text form is its type name and id.
 */
namespace ZALDAFEN.Services.Contracts.Models.Users.Groups
{
    public class GroupInfo : GroupIdentity
    {
        public override string ToString()
        {
            return $"{GetType().Name} [{Id}]";
        }
    }
}

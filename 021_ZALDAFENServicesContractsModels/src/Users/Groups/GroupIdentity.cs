/*
 * Group id and name, both strings, implementing IGroup<string>.
 */
namespace ZALDAFEN.Services.Contracts.Models.Users.Groups
{
    public class GroupIdentity : IGroup<string>
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}

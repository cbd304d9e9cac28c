/*
 * Group carrying an owning-group id and a grouping name, both strings.
 */
namespace ZALDAFEN.Services.Contracts.Models.Users.Groups
{
    public class SubGroup : GroupInfo
    {
        public string OwningGroupId { get; set; }
        public string GroupingName { get; set; }
    }
}

/*
 * Contact entry for an organization: name, phone number and email address.
 */
namespace ZALDAFEN.Services.Contracts.Models.Users.Groups
{
    public class OrganizationContact
    {
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public string EmailAddress { get; set; }
    }
}

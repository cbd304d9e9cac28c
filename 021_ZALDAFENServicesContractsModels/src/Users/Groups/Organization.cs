/*
 * Group with organization and VAT numbers, contacts and invoice address; ToString comes from
 * GroupInfo.
 */
namespace ZALDAFEN.Services.Contracts.Models.Users.Groups
{
    public class Organization : GroupInfo
    {
        public string OrganizationNumber { get; set; }
        public string VatNumber { get; set; }
        public OrganizationContact[] Contacts { get; set; }
        public InvoiceAddress InvoiceAddress { get; set; }
    }
}

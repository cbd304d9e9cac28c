/*
 * Invoice address with two street lines, postal code, city and country, all strings.
 */
namespace ZALDAFEN.Services.Contracts.Models.Users.Groups
{
    public class InvoiceAddress
    {
        public string StreetName1 { get; set; }
        public string StreetName2 { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
    }
}

/*
 * Postal address held as five strings.
 */
namespace ZALDAFEN.Services.Contracts.Models.Users
{
    public class Address
    {
        public string Building { get; set; }
        public string Street { get; set; }
        public string FloorLevel { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }

        /// <summary>
        /// The parameterless form sets every field to an empty string instead of null, while the
        /// other constructor stores its arguments as given, nulls included; note that its parameter
        /// order differs from the property order.
        /// </summary>
        public Address()
        {
            City = FloorLevel = PostalCode = Building = Street = string.Empty;
        }

        public Address(string street, string building, string postalCode, string city, string floorLevel)
        {
            Street = street;
            Building = building;
            PostalCode = postalCode;
            City = city;
            FloorLevel = floorLevel;
        }
    }
}

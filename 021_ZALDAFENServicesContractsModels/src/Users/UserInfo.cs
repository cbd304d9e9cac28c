/*
 * User profile that adds names, address and phone numbers to the identity fields; the full
 * constructor also sets Email but leaves Id and ResetToken unset.
 */
using System.ComponentModel.DataAnnotations;

namespace ZALDAFEN.Services.Contracts.Models.Users
{
    public class UserInfo : UserIdentity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public Address Address { get; set; }
        public string PhoneNumber { get; set; }
        public string InternationalPhoneNumber { get; set; }

        public UserInfo() { }

        public UserInfo(string firstName, string lastName, string email, Address address, 
                        string phoneNumber, string internationalPhoneNumber)
        {
            FirstName = firstName;
            LastName = lastName;
            Email = email;
            this.Address = address;
            PhoneNumber = phoneNumber;
            InternationalPhoneNumber = internationalPhoneNumber;
        }

        /// <summary>
        /// The text form shows only the runtime type name and Id, for example "KioskUser [42]", and
        /// leaves out names, email and phone numbers.
        /// </summary>
        public override string ToString()
        {
            return $"{GetType().Name} [{Id}]";
        }
    }
}

/*
 * User built from a store and a kiosk: host "k1" and store "A" give first name "k1", last name "A"
 * and email "A@k1", with no address or phone numbers.
 */
using ZALDAFEN.Services.Contracts.Models.Stores;

namespace ZALDAFEN.Services.Contracts.Models.Users
{ 
    public class KioskUser : UserInfo
    {
        public KioskUser() : base()
        {

        }

        public KioskUser(Store s, Kiosk k) : base(k.Host, s.Name, $"{s.Name}@{k.Host}", null, null, null)
        {
            FirstName = k.Host;
            LastName = s.Name;
            Email = $"{s.Name}@{k.Host}";
        }

    }
}

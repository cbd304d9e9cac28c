/*
 * Kiosk host linked to a store id, with a menu, an array of Cron entries and a hash string.
 */
using ZALDAFEN.Services.Contracts.Models.Menus;
using ZALDAFEN.Services.Contracts.Models.Rules;

namespace ZALDAFEN.Services.Contracts.Models.Users
{
    public class Kiosk
    {
        public string Host { get; set; }
        public int StoreId { get; set; }
        public Menu Menu { get; set; }
        public Cron[] Crons { get; set; }
        public string Hash { get; set; }
    }
}

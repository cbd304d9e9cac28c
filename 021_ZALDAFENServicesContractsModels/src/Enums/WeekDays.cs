using System;

namespace ZALDAFEN.Services.Contracts.Models.Enums
{
    /// <summary>
    /// The days a rule is active; AllDays is all seven bits.
    /// </summary>
    [Flags]
    public enum WeekDays
    {
        None = 0,
        Monday = 1,
        Thuesday = 2,
        Wednesday = 4,
        Thursday = 8,
        Friday = 16,
        Saturday = 32,
        Sunday = 64,
        AllDays = Monday | Thuesday | Wednesday | Thursday | Friday | Saturday | Sunday
    }
}

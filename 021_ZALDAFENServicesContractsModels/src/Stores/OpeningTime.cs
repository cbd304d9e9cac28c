/*
 * One opening period; Store reads only the time-of-day part of each value.
 */
using System;

namespace ZALDAFEN.Services.Contracts.Models.Stores
{
    public class OpeningTime
    {
        public DateTime OpenTime { get; set; }
        public DateTime CloseTime { get; set; }
    }
}

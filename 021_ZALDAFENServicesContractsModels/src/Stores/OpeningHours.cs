/*
 * One weekday's opening periods and open flag; Store.IsOpenDuringPeriod skips days whose IsOpen is
 * false.
 */
using System;
using System.Collections.Generic;

namespace ZALDAFEN.Services.Contracts.Models.Stores
{
    public class OpeningHours
    {
        public List<OpeningTime> OpeningPeriods { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
        public bool IsOpen { get; set; }
    }
}

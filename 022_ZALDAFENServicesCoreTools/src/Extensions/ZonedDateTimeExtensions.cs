/*
 * Adds a period to a zoned date-time by moving the wall-clock date by whole days, then adding the
 * leftover as elapsed time. Ambiguous local times resolve to the later instant, and skipped ones
 * shift forward.
 */
using NodaTime;
using NodaTime.TimeZones;

namespace ZALDAFEN.Services.Core.Tools.Extensions
{
    public static class ZonedDateTimeExtensions
    {
        private static readonly ZoneLocalMappingResolver _addTimesMappingResolver = Resolvers.CreateMappingResolver(Resolvers.ReturnLater, Resolvers.ReturnForwardShifted);
        
        /// <summary>
        /// Extension method that correctly handles local-time to zoned-time mapping on timezone changes
        /// </summary>
        public static ZonedDateTime Add(this ZonedDateTime _this, Period period)
        {
            var initial = _this.LocalDateTime;
            var incremented = initial + period;
            
            var days = 0;
            // The loops count whole days between start and local result, leaving a remainder in
            // [0, 24h); adding 1 day 3 h yields days 1 and remainder 3 h.
            while (incremented > initial)
            {
                days++;
                incremented = incremented.PlusDays(-1);
            }
            while (incremented < initial)
            {
                days--;
                incremented = incremented.PlusDays(1);
            }
            var duration = (incremented - initial ).ToDuration();

            var localDate = initial.PlusDays(days);
            return localDate.InZone(_this.Zone, _addTimesMappingResolver).Plus( duration);
        }
    }
}

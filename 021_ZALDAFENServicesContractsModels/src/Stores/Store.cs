using log4net;
using NodaTime;
using NodaTime.Extensions;
using NodaTime.TimeZones;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALDAFEN.Services.Contracts.Models.Stores
{
    /// <summary>
    /// A store with its location and opening hours. The time zone here decides how opening times
    /// are read.
    /// </summary>
    public class Store
    {
        private readonly ILog Log = LogManager.GetLogger(typeof(Store));

        public int Id { get; set; }
        public string Name { get; set; }
        public string Street { get; set; }
        public string BuildingNumber { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }        
        public string CountryIsoCode { get; set; }
        public string PhoneNumber { get; set; }        
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public Uri ImageUrl { get; set; }
        public StoreItemData Data { get; set; }
        public string[] Tags { get; set; }

        /// <summary>
        /// Example: "W. Europe Standard Time".
        /// Use for all normal window apps converting UTC to 
        /// 
        /// </summary>
        private string _timeZoneId;
        /// <summary>
        /// Setting this also sets TzdbTimeZoneId from the Windows-to-IANA primary mapping. An id
        /// with no mapping sets it to null, which clears the NodaTime zone.
        /// </summary>
        public string TimeZoneId
        {
            get { return _timeZoneId; }
            set
            {
                _timeZoneId = value;
                // Both the empty check and the ContainsKey check are needed, because a null key
                // would make the dictionary lookup throw.
                TzdbTimeZoneId = !string.IsNullOrEmpty(_timeZoneId) && TzdbDateTimeZoneSource.Default.WindowsMapping.PrimaryMapping.ContainsKey(_timeZoneId) ?
                            TzdbDateTimeZoneSource.Default.WindowsMapping.PrimaryMapping[_timeZoneId] :
                            null;
            }
        }

        /// <summary>
        /// Example: "Europe/Copenhagen.
        /// Use together with the NuGet package NodaTime 
        /// </summary>
        private string _tzdbTimeZoneId;
        /// <summary>
        /// Setting this resolves the NodaTime zone right away. An unknown id throws. Null or empty
        /// clears the zone.
        /// </summary>
        public string TzdbTimeZoneId
        {
            get { return _tzdbTimeZoneId; }
            set
            {
                _tzdbTimeZoneId = value;
                if (!string.IsNullOrEmpty(_tzdbTimeZoneId))
                {
                    _dateTimeZone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(_tzdbTimeZoneId);
                    if (_dateTimeZone == null)
                    {
                        // The field keeps the bad id even after the throw, while the zone is left
                        // null.
                        throw new InvalidTimeZoneException($"Invalid time zone ID. Could not find any time zone matching ID \"{_tzdbTimeZoneId}\"");
                    }
                }
                else
                {
                    _dateTimeZone = null;
                }                
            }
        }

        public List<OpeningHours> OpeningHours { get; set; }
        public ExternalSystemStoreIdDictionary ExternalSystemStoreIds { get; set; }

        /// <summary>
        /// Http Headers sent to the store do not contain a timeStamp, therefore this method is here to convert UTC to local time 
        /// </summary>
        public DateTimeOffset ConvertToLocalStoreTime(DateTimeOffset date)
        {
            // This needs the Windows-style id. A TZDB id set alone is not enough here.
            if(string.IsNullOrEmpty(TimeZoneId))
            {
                throw new InvalidOperationException($"TimeZoneId must be set before calling {nameof(ConvertToLocalStoreTime)}.");                
            }

            // The system zone database must know the id, or FindSystemTimeZoneById throws.
            return TimeZoneInfo.ConvertTime(date, TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId));
        }

        private DateTimeZone _dateTimeZone;
        public DateTimeZone GetDateTimeZone()
        {
            // Throws when neither time zone property produced a zone.
            if(_dateTimeZone == null)
            {
                throw new InvalidOperationException($"Time zone ID not specified, set the {nameof(TimeZoneId)} or {nameof(TzdbTimeZoneId)} property");
            }
            return _dateTimeZone;
        }

        public bool IsOpenAt(DateTimeOffset time)
        {
            // A zero duration asks only whether the store is open at that instant.
            return IsOpenDuringPeriod(time, TimeSpan.Zero);
        }
        public bool IsOpenDuringPeriod(ZonedDateTime time, Duration duration)
        {
            return IsOpenDuringPeriod(time.ToDateTimeOffset(), duration.ToTimeSpan());
        }
        /// <summary>
        /// The periods of each open weekday are placed on that weekday's latest date up to the
        /// store's date at the time, by their time of day. Each open and close time becomes an
        /// instant in the store zone, stored in a sorted map where open is true and close is false.
        /// The store counts as open when the last event at or before the time is an opening, and
        /// nothing else happens before time plus duration.
        /// </summary>
        public bool IsOpenDuringPeriod(DateTimeOffset time, TimeSpan duration)
        {            
            // OpeningHours must not be null. Every entry's OpeningPeriods must not be null either,
            // or this throws.
            var storeDate = Instant.FromDateTimeOffset(time).InZone(GetDateTimeZone()).Date;
            var sortedOpeningHoursUtc = from x in OpeningHours.Where(x => x.IsOpen)
                                        from y in x.OpeningPeriods
                                        let date = storeDate.With(DateAdjusters.PreviousOrSame(x.DayOfWeek.ToIsoDayOfWeek()))
                                        orderby date, y.CloseTime.TimeOfDay
                                        select new { date, y.OpenTime, y.CloseTime };
            
            SortedDictionary<DateTimeOffset, bool> hoursAsUtc = new SortedDictionary<DateTimeOffset, bool>();
            foreach (var openingPeriod in sortedOpeningHoursUtc)
            {
                // Lenient mapping means a local time that falls in a DST gap or overlap still
                // resolves to an instant instead of throwing.
                var openingPeriodCloseTime = (openingPeriod.date + openingPeriod.CloseTime.ToLocalDateTime().TimeOfDay).InZoneLeniently(GetDateTimeZone());
                var openingPeriodOpenTime = (openingPeriod.date + openingPeriod.OpenTime.ToLocalDateTime().TimeOfDay).InZoneLeniently(GetDateTimeZone());
                                
                hoursAsUtc[openingPeriodCloseTime.ToDateTimeOffset()] = false;
                // Open is written after close. When one period closes at the same instant the next
                // one opens, that instant is marked open.
                hoursAsUtc[openingPeriodOpenTime.ToDateTimeOffset()] = true;
            }
            
            // If no event comes before the time, the default pair has a value of false, so the
            // store counts as closed.
            var lastDictionaryItemBeforeOrderDate = hoursAsUtc.LastOrDefault(x => x.Key <= time);            
            // The end is exclusive. For example, if the store is open 10:00 to 12:00, asking at
            // 11:00 for 60 minutes returns true, because the close event at 12:00 is not counted.
            var lastDictionaryItemBeforeEstimatedOrderDeliveryTime = hoursAsUtc.LastOrDefault(x => x.Key < time.Add(duration));

            return lastDictionaryItemBeforeOrderDate.Value &&
            lastDictionaryItemBeforeOrderDate.Key == lastDictionaryItemBeforeEstimatedOrderDeliveryTime.Key;
        }
    }
}

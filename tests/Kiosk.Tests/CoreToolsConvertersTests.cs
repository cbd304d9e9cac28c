/*
 * Checks the Json.NET converters for NodaTime values and TimeSpan by attaching each one to a
 * property of the private Times class. The test serialises the object, compares the exact text and
 * reads it back. Further tests pin down the text PeriodFormattedDurationConverter writes. They
 * also check that null, empty or unfit text for a non-nullable target throws ArgumentException.
 */
using System;
using Newtonsoft.Json;
using NodaTime;
using Xunit;
using ZALDAFEN.Services.Core.Tools.Converters;

namespace Kiosk.Tests
{
    public class CoreToolsConvertersTests
    {
        private class Times
        {
            [JsonConverter(typeof(InstantConverter))] public Instant Instant { get; set; }
            [JsonConverter(typeof(LocalDateConverter))] public LocalDate Date { get; set; }
            [JsonConverter(typeof(LocalTimeConverter))] public LocalTime Time { get; set; }
            [JsonConverter(typeof(DurationConverter))] public Duration Duration { get; set; }
            [JsonConverter(typeof(NormalizingIso8601PeriodConverter))] public Period Period { get; set; }
            [JsonConverter(typeof(PeriodFormattedDurationConverter))] public Duration PeriodDuration { get; set; }
            [JsonConverter(typeof(PeriodFormattedDurationConverter))] public Duration? NoDuration { get; set; }
            [JsonConverter(typeof(ZonedDateTimeConverter))] public ZonedDateTime Zoned { get; set; }
            [JsonConverter(typeof(TimeSpanConverter))] public TimeSpan TimeSpan { get; set; }
        }

        [Fact]
        public void Noda_times_and_time_spans_are_written_as_iso_text_and_read_back()
        {
            // 2019-03-31 is the day Stockholm moves from +01 to +02 at 02:00 local time. Local
            // 03:30 lies just after the change, so InZoneStrictly accepts it, and it is written
            // with "(+02)".
            var times = new Times
            {
                Instant = Instant.FromUtc(2019, 3, 31, 1, 30, 15) + Duration.FromMilliseconds(250),
                Date = new LocalDate(2019, 3, 31),
                Time = new LocalTime(14, 5),
                Duration = Duration.FromHours(26),
                Period = Period.FromHours(25),
                PeriodDuration = Duration.FromSeconds(90061.5),
                Zoned = new LocalDateTime(2019, 3, 31, 3, 30).InZoneStrictly(DateTimeZoneProviders.Tzdb["Europe/Stockholm"]),
                TimeSpan = new TimeSpan(1, 30, 0)
            };

            var json = JsonConvert.SerializeObject(times);
            // Noda time values need the reader to leave date-like strings as strings.
            var back = JsonConvert.DeserializeObject<Times>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

            // Trace: 26 hours as a Duration is written "26:00:00", with the hours not folded into
            // days. Period.FromHours(25) is written normalised as "P1DT1H". 90061.5 s is 86400 +
            // 3600 + 60 + 1.5, which gives "P1DT1H1M1.5S". A TimeSpan of 1:30 gives "PT1H30M".
            Assert.Equal("{\"Instant\":\"2019-03-31T01:30:15.25Z\",\"Date\":\"2019-03-31\",\"Time\":\"14:05:00\",\"Duration\":\"26:00:00\","
                + "\"Period\":\"P1DT1H\",\"PeriodDuration\":\"P1DT1H1M1.5S\",\"NoDuration\":null,"
                + "\"Zoned\":\"2019-03-31T03:30:00 Europe/Stockholm (+02)\",\"TimeSpan\":\"PT1H30M\"}", json);
            Assert.Equal(times.Instant, back.Instant);
            // NodaTime compares periods field by field, so the normalised period read back equals
            // 1 day plus 1 hour, not Period.FromHours(25).
            Assert.Equal(Period.FromDays(1) + Period.FromHours(1), back.Period);
            Assert.Equal(times.PeriodDuration, back.PeriodDuration);
            Assert.Null(back.NoDuration);
            Assert.Equal(times.Zoned, back.Zoned);
            Assert.Equal(times.TimeSpan, back.TimeSpan);
        }

        /// <summary>
        /// A zero duration is written "P0D", a fraction of a second keeps its decimals, and a
        /// negative value carries its sign on the field, as in "PT-1H".
        /// </summary>
        [Theory]
        [InlineData(0, "P0D")]
        [InlineData(0.05, "PT0.05S")]
        [InlineData(-3600, "PT-1H")]
        public void A_duration_is_written_as_a_period_without_zero_fields(double seconds, string expected)
        {
            Assert.Equal($"\"{expected}\"", JsonConvert.SerializeObject(Duration.FromSeconds(seconds), new PeriodFormattedDurationConverter()));
        }

        /// <summary>
        /// The failing inputs are null or empty text for a non-nullable Duration and words that are
        /// not a period. For ZonedDateTime they are null, an offset of +01 where Stockholm at 03:30
        /// that day is +02, and an unknown zone id.
        /// </summary>
        [Theory]
        [InlineData(typeof(Duration), "null", typeof(PeriodFormattedDurationConverter))]
        [InlineData(typeof(Duration), "\"\"", typeof(PeriodFormattedDurationConverter))]
        [InlineData(typeof(Duration), "\"one hour\"", typeof(PeriodFormattedDurationConverter))]
        [InlineData(typeof(ZonedDateTime), "null", typeof(ZonedDateTimeConverter))]
        [InlineData(typeof(ZonedDateTime), "\"2019-03-31T03:30:00 Europe/Stockholm (+01)\"", typeof(ZonedDateTimeConverter))]
        [InlineData(typeof(ZonedDateTime), "\"2019-03-31T03:30:00 Nowhere/City (+02)\"", typeof(ZonedDateTimeConverter))]
        public void Null_empty_or_unfit_text_for_a_required_value_is_rejected(Type type, string json, Type converter)
        {
            Assert.Throws<ArgumentException>(() => JsonConvert.DeserializeObject(json, type, (JsonConverter)Activator.CreateInstance(converter)));
        }
    }
}

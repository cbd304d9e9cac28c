/*
 * Maps NodaTime Duration values to and from ISO-8601 period text such as P1DT2H3M4.5S. Reading
 * parses with the normalizing ISO period pattern and turns the period into a duration. Writing
 * splits the duration into days, hours, minutes, seconds and milliseconds and prints only the
 * nonzero units.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using NodaTime;
using NodaTime.Serialization.JsonNet;
using NodaTime.Text;

namespace ZALDAFEN.Services.Core.Tools.Converters
{
    public class PeriodFormattedDurationConverter : JsonConverter
    {
        private static readonly PeriodPattern _periodPattern = PeriodPattern.NormalizingIso;
        
        public override bool CanConvert(Type objectType) => (objectType == typeof(Duration) || objectType == typeof(Duration?));

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // JSON null is allowed only for Duration?; a non-nullable target throws.
            if (reader.TokenType == JsonToken.Null)
            {
                if (objectType == typeof(Duration?))
                {
                    return null;
                }
                else
                {
                    throw new ArgumentException($"Cannot convert a null object to a non-nullable {nameof(Duration)} field or property.");
                }
            }

            // Non-string tokens are read through ToString, so a number becomes its digits and must
            // still parse as a period.
            var valueString = reader.TokenType == JsonToken.String ? reader.Value as string : reader.Value.ToString();
            if (string.IsNullOrEmpty(valueString))
            {
                if (objectType == typeof(Duration?))
                {
                    return null;
                }
                throw new ArgumentException($"Cannot parse an empty string to a non-nullable {nameof(Duration)} field or property.");
            }

            var result = _periodPattern.Parse(valueString);
            if (result.Success)
            {
                // ToDuration throws for periods holding years or months, whose length is not
                // fixed.
                return result.Value.ToDuration();
            }
            else
            {
                throw new ArgumentException($"Failed parsing '{valueString}' using a {nameof(PeriodPattern)} to make a {nameof(Duration)}. Error message: '{result.Exception.Message}'. For more details, see the {nameof(result.Exception.InnerException)}.", result.Exception);
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is null)
            {
                writer.WriteNull();
                return;
            }

            if (value is Duration duration)
            {
                // Days are truncated toward zero from TotalDays, the other units come from the
                // duration's components, and anything finer than a millisecond is dropped.
                // Example: 1 day 2 h 3 min 4.5 s gives days 1, hours 2, minutes 3, seconds 4 and
                // milliseconds 500, written as P1DT2H3M4.5S.
                var period = Period.FromDays((int)duration.TotalDays) +
                             Period.FromHours(duration.Hours) +
                             Period.FromMinutes(duration.Minutes) +
                             Period.FromSeconds(duration.Seconds) +
                             Period.FromMilliseconds(duration.Milliseconds);

                // A zero period would otherwise print only P.
                if (period.Equals(Period.Zero))
                {
                    writer.WriteValue("P0D");
                }
                else
                {
                    var builder = new StringBuilder();

                    // Writes a unit only when its value is nonzero, keeping its sign.
                    void AppendIfNonZero(long val, string representation)
                    {
                        if (val != 0)
                        {
                            builder.Append(val);
                            builder.Append(representation);
                        }
                    }

                    builder.Append("P");
                    AppendIfNonZero(period.Years, "Y");
                    AppendIfNonZero(period.Months, "M");
                    AppendIfNonZero(period.Weeks, "W");
                    AppendIfNonZero(period.Days, "D");

                    // T separates the date units from the time units and is written only when some
                    // time unit is nonzero.
                    if (period.HasTimeComponent)
                    {
                        builder.Append("T");
                        AppendIfNonZero(period.Hours, "H");
                        AppendIfNonZero(period.Minutes, "M");

                        if (period.Seconds != 0 || period.Milliseconds != 0)
                        {
                            // Whole seconds held in the milliseconds are folded in, and the sign
                            // is written once in front; e.g. Seconds -1 with Milliseconds -500
                            // gives -1.5S.
                            var seconds = Math.Abs(period.Seconds + period.Milliseconds / 1000);
                            var milliseconds = Math.Abs(period.Milliseconds % 1000);

                            if (period.Seconds < 0 || period.Milliseconds < 0)
                            {
                                builder.Append("-");
                            }
                            builder.Append(seconds.ToString());

                            if (milliseconds != 0)
                            {
                                builder.Append(".");
                                // Pads to three digits, then strips trailing zeros, so 500 ms
                                // prints .5 and 50 ms prints .05.
                                builder.Append(milliseconds.ToString("000").TrimEnd('0'));
                            }

                            builder.Append("S");
                        }
                    }

                    writer.WriteValue(builder.ToString());
                }
            }
            else
            {
                // Only Duration and null are written; any other value throws.
                throw new ArgumentException($"The {nameof(PeriodFormattedDurationConverter)} cannot convert objects of type '{value.GetType().FullName}'.");
            }
        }
    }
}

/*
 * Reads and writes NodaTime ZonedDateTime values as extended ISO text that carries the zone ID, so
 * a value read back lands in the same zone. Null and empty input yield null only for
 * ZonedDateTime?, and parse failures throw an ArgumentException wrapping the pattern's exception.
 */
using System;
using Newtonsoft.Json;
using NodaTime;
using NodaTime.Serialization.JsonNet;
using NodaTime.Text;

namespace ZALDAFEN.Services.Core.Tools.Converters
{
    public class ZonedDateTimeConverter : JsonConverter
    {
        /// <summary>
        /// Rebuilt from the text of ExtendedFormatOnlyIso with the TZDB provider and invariant
        /// culture, because that built-in pattern has no zone provider and so cannot parse; the
        /// provider lets zone IDs in the text be resolved.
        /// </summary>
        private static readonly ZonedDateTimePattern _zonedDateTimePattern = ZonedDateTimePattern.CreateWithInvariantCulture(ZonedDateTimePattern.ExtendedFormatOnlyIso.PatternText, DateTimeZoneProviders.Tzdb);

        public override bool CanConvert(Type objectType) =>
            (objectType == typeof(ZonedDateTime) || objectType == typeof(ZonedDateTime?));

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                if (objectType == typeof(ZonedDateTime?))
                {
                    return null;
                }
                else
                {
                    throw new ArgumentException($"Cannot convert a null object to a non-nullable {nameof(ZonedDateTime)} field or property.");
                }
            }

            // Non-string tokens are read through ToString and then parsed like text.
            var valueString = reader.TokenType == JsonToken.String ? reader.Value as string : reader.Value.ToString();
            if (string.IsNullOrEmpty(valueString))
            {
                if (objectType == typeof(ZonedDateTime?))
                {
                    return null;
                }
                throw new ArgumentException($"Cannot parse an empty string to a non-nullable {nameof(ZonedDateTime)} field or property.");
            }

            // Parse reports failure through the result instead of throwing; the failure's
            // exception is attached as the inner exception below.
            var result = _zonedDateTimePattern.Parse(valueString);
            if (result.Success)
            {
                return result.Value;
            }
            else
            {
                throw new ArgumentException($"Failed parsing '{valueString}' to a {nameof(ZonedDateTime)}. Error message: '{result.Exception.Message}'. For more details, see the {nameof(result.Exception.InnerException)}.", result.Exception);
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is null)
            {
                writer.WriteNull();
                return;
            }
            // Only ZonedDateTime and null are written; anything else throws.
            if (value is ZonedDateTime zdt)
            {
                writer.WriteValue(_zonedDateTimePattern.Format(zdt));
            }
            else
            {
                throw new ArgumentException($"The {nameof(ZonedDateTimeConverter)} cannot convert objects of type '{value.GetType().FullName}'.");
            }
        }
    }
}

/*
 * Stores TimeSpan values as XML-schema duration text via XmlConvert, for example 1 h 30 min as
 * PT1H30M, and parses such text back.
 */
using System;
using Newtonsoft.Json;

namespace ZALDAFEN.Services.Core.Tools.Converters
{
    public class TimeSpanConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var convertedValue = System.Xml.XmlConvert.ToString((TimeSpan) value);
            serializer.Serialize(writer, convertedValue);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // JSON null returns null for either TimeSpan or TimeSpan?.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // The token is read as a string first; XmlConvert throws a FormatException on text
            // that is not a valid duration.
            return System.Xml.XmlConvert.ToTimeSpan(serializer.Deserialize<string>(reader));
        }

        public override bool CanConvert(Type objectType) =>
            objectType == typeof(TimeSpan) || objectType == typeof(TimeSpan?);
    }
}

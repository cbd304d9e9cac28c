/*
 * Base Json.NET converter for types assignable to T. It buffers each incoming object into a
 * JObject, then either hands it to the serializer's own $type handling or lets a subclass choose
 * the concrete type through Create and fills that instance. Writing just passes the value back to
 * the serializer.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZALDAFEN.Services.Contracts.Tools.Converters
{
    public abstract class JsonCreationConverter<T> : JsonConverter
    {
        /// <summary>
        /// Create an instance of objectType, based properties in the JSON object
        /// </summary>
        protected abstract object Create(Type objectType, JObject jObject);

        public override bool CanConvert(Type objectType)
        {
            return typeof(T).IsAssignableFrom(objectType);
        }

        /// <summary>
        /// A JSON null returns null before anything is loaded; any other token must be an object
        /// for JObject.Load to succeed.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Load JObject from stream
            if (reader.TokenType == JsonToken.Null)
                return null;

            var jObject = JObject.Load(reader);


            // Create target object based on JObject
            if (jObject["$type"] != null && serializer.TypeNameHandling != TypeNameHandling.None)
            {
                // Removing the converter for the nested call keeps the serializer from routing
                // back into it; the finally block puts it back even if deserialization throws, but
                // only if it was in the list.
                var hasConverter = serializer.Converters.Remove(this);
                try
                {
                    var target = jObject.ToObject(typeof(object), serializer);
                    return target;
                }
                finally
                {
                    if (hasConverter) serializer.Converters.Add(this);
                }
            }
            else
            {
                // The original reader has already been consumed into jObject, so population reads
                // from a fresh reader over the buffered object.
                var target = Create(objectType, jObject);

                // Populate the object properties
                using (var jTokenReader = CopyReaderForObject(reader, jObject))
                    serializer.Populate(jTokenReader, target);

                return target;
            }
        }

        public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }

        /// <summary>
        /// Copies the parsing settings so that dates, floats and depth limits in the buffered
        /// object are read as the outer reader would read them.
        /// </summary>
        public static JsonReader CopyReaderForObject(JsonReader reader, JObject jObject)
        {
            JsonReader jTokenReader = jObject.CreateReader();
            jTokenReader.Culture = reader.Culture;
            jTokenReader.DateFormatString = reader.DateFormatString;
            jTokenReader.DateParseHandling = reader.DateParseHandling;
            jTokenReader.DateTimeZoneHandling = reader.DateTimeZoneHandling;
            jTokenReader.FloatParseHandling = reader.FloatParseHandling;
            jTokenReader.MaxDepth = reader.MaxDepth;
            jTokenReader.SupportMultipleContent = reader.SupportMultipleContent;
            return jTokenReader;
        }
    }
}

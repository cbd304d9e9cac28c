using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace ZALDAFEN.Services.Contracts.Tools.Converters
{
    /// <summary>
    /// Chooses the concrete subtype from the KnownType attributes on the requested type by
    /// comparing property names; CanWrite is false, so Json.NET writes objects without this
    /// converter.
    /// </summary>
    public class KnownTypeConverter<T> : JsonCreationConverter<T>
    {
        public override bool CanWrite { get { return false; } }

        protected override object Create(Type objectType, Newtonsoft.Json.Linq.JObject jObject)
        {
            var clientJson = new List<string>();
            foreach (var x in jObject)
            {
                clientJson.Add(x.Key);
            }

            foreach (var x in objectType.GetCustomAttributes(true).OfType<KnownTypeAttribute>())
            {
                var type = x.Type;
                var typeProperties = type.GetProperties().Select(p => p.Name).ToList();
                // A type matches only when it has as many public properties as the JSON has keys
                // and every property name appears among the keys, case-sensitively; the first
                // match in attribute order wins, one extra key rules a type out, and no match
                // throws.
                if (typeProperties.Count == clientJson.Count
                    && typeProperties.Intersect(clientJson).Count() == typeProperties.Count)
                {
                    return Activator.CreateInstance(x.Type);
                }
            }

            throw new SerializationException(string.Format("Could not convert base class {0}", objectType));
        }
    }
}

/*
 * Exposes NodaTime's LocalTime JSON converter behind a parameterless constructor for attributes.
 */
using NodaTime.Serialization.JsonNet;

namespace ZALDAFEN.Services.Core.Tools.Converters
{
    public class LocalTimeConverter : DelegatingConverterBase
    {
        public LocalTimeConverter() : base(NodaConverters.LocalTimeConverter) { }
    }
}

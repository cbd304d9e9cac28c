/*
 * Exposes NodaTime's LocalDateTime JSON converter behind a parameterless constructor for
 * attributes.
 */
using NodaTime.Serialization.JsonNet;

namespace ZALDAFEN.Services.Core.Tools.Converters
{
    public class LocalDateTimeConverter : DelegatingConverterBase
    {
        public LocalDateTimeConverter() : base(NodaConverters.LocalDateTimeConverter) { }
    }
}

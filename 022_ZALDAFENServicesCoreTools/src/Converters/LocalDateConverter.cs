/*
 * Exposes NodaTime's LocalDate JSON converter behind a parameterless constructor for attributes.
 */
using NodaTime.Serialization.JsonNet;

namespace ZALDAFEN.Services.Core.Tools.Converters
{
    public class LocalDateConverter : DelegatingConverterBase
    {
        public LocalDateConverter() : base(NodaConverters.LocalDateConverter) { }
    }
}

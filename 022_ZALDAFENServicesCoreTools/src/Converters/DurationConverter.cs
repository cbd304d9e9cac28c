/*
 * Exposes NodaTime's Duration JSON converter behind a parameterless constructor for attributes.
 */
using NodaTime.Serialization.JsonNet;

namespace ZALDAFEN.Services.Core.Tools.Converters
{
    public class DurationConverter : DelegatingConverterBase
    {
        public DurationConverter() : base(NodaConverters.DurationConverter) { }
    }
}

/*
 * Exposes NodaTime's ISO interval JSON converter behind a parameterless constructor for
 * attributes.
 */
using NodaTime.Serialization.JsonNet;

namespace ZALDAFEN.Services.Core.Tools.Converters
{
    public class IsoIntervalConverter : DelegatingConverterBase
    {
        public IsoIntervalConverter() : base(NodaConverters.IsoIntervalConverter) { }
    }
}

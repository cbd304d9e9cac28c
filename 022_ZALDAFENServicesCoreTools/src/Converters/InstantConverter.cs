/*
 * Reads and writes NodaTime Instant values with the extended ISO pattern, through one shared
 * pattern converter behind a parameterless constructor.
 */
using Newtonsoft.Json;
using NodaTime.Serialization.JsonNet;
using NodaTime.Text;

namespace ZALDAFEN.Services.Core.Tools.Converters
{
    public class InstantConverter : DelegatingConverterBase
    {
        private static readonly JsonConverter _instantConverter = new NodaPatternConverter<NodaTime.Instant>(InstantPattern.ExtendedIso);
        public InstantConverter() : base(_instantConverter) { }
    }
}

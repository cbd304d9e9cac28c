/*
 * Exposes NodaTime's normalizing ISO period converter, which normalizes periods before writing
 * them, behind a parameterless constructor.
 */
using NodaTime.Serialization.JsonNet;
using NodaTime.Text;

namespace ZALDAFEN.Services.Core.Tools.Converters
{
    public class NormalizingIso8601PeriodConverter : DelegatingConverterBase
    {
        public NormalizingIso8601PeriodConverter() : base(NodaConverters.NormalizingIsoPeriodConverter) { }
    }
}

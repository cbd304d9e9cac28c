/*
 * Rewrites a card issuer name through an ordered list of regex mappings. The first mapping that
 * changes the text decides the result, and names that no mapping changes pass through unchanged.
 * The list comes from the constructor and is logged once there.
 */
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TORMEVEL.Integrations.Planet
{
    public class CardIssuerMapper
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(CardIssuerMapper));
        private List<RegexMapping> _regExMappings = new List<RegexMapping>();

        public CardIssuerMapper(List<RegexMapping> mappings)
        {
            _regExMappings = mappings;
            if (_regExMappings == null)
            {
                // if a null is given in constructor then create an empty List<RegexMapping> instance instead of using a null reference
                _regExMappings = new List<RegexMapping>() { };
            }

            _log.Debug($"CardIssuerMapper initiated with {_regExMappings.Count} number of mappings.");
            _log.Debug("Mappings: " + ConvertMappingListToString());
        }

        private string ConvertMappingListToString()
        {
            // Each mapping prints through RegexMapping.ToString and the results are joined by ",
            // "; the Trim strips only commas at the two ends.
            return string.Join(", ", _regExMappings).Trim(new char[] { ',' });
        }

        public string Transform(string cardIssuerString)
        {
            if (cardIssuerString == null) return null;

            foreach (RegexMapping r in _regExMappings)
            {
                // Example: pattern "^visa.*" with To "VISA" turns "Visa Electron" into "VISA",
                // because matching ignores case.
                string res = Regex.Replace(cardIssuerString, r.FromRegEx, r.To, RegexOptions.IgnoreCase);
                // A mapping counts as a hit only if the output differs, so a replacement that
                // reproduces the input falls through to the next mapping.
                if (!res.Equals(cardIssuerString)) {
                    _log.Debug($"Mapped cardIssuer '{cardIssuerString}' to '{res}'.");
                    return res;
                }
            }

            // Also reached when the mapping list is empty.
            return cardIssuerString;
        }
    }

    public class RegexMapping
    {
        public RegexMapping(string fromRegEx, string to)
        {
            FromRegEx = fromRegEx;
            To = to;
        }

        public RegexMapping()
        { }

        public string FromRegEx { get; set; }
        public string To { get; set; }

        public override string ToString()
        {
            return $"FromReqEx: {FromRegEx} => To: {To}";
        }
    }
}

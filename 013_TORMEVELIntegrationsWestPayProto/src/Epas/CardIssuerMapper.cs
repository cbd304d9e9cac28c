/*
 * Rewrites card issuer names using an ordered list of regex mappings. Transform applies each
 * mapping case-insensitively and returns the first result that differs from the input; if no
 * mapping changes it, the input comes back as is.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using log4net;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas
{
    public class CardIssuerMapper
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(CardIssuerMapper));
        private List<RegexMapping> _regExMappings = new List<RegexMapping>();

        public CardIssuerMapper(List<RegexMapping> mappings)
        {
            _regExMappings = mappings;
            // A null list is treated as no mappings, so Transform then returns its input
            // unchanged.
            if (_regExMappings == null)
            {
                _regExMappings = new List<RegexMapping>();
            }

            _log.Debug($"CardIssuerMapper initiated with {_regExMappings.Count} number of mappings.");
            _log.Debug("Mappings: " + ConvertMappingListToString());
        }

        /// <summary>
        /// Joins the ToString of each mapping; Trim(',') removes commas only at the very ends.
        /// </summary>
        private string ConvertMappingListToString() => string.Join(", ", _regExMappings).Trim(',');

        public string Transform(string cardIssuerString)
        {
            if (cardIssuerString == null)
            {
                return null;
            }

            foreach (var regExMapping in _regExMappings)
            {
                // Example: FromRegEx "^visa.*" with To "VISA" turns "Visa Electron" into "VISA". A
                // pattern that matches but yields identical text counts as no match, and the next
                // mapping is tried.
                var result = Regex.Replace(cardIssuerString, regExMapping.FromRegEx, regExMapping.To, RegexOptions.IgnoreCase);
                if (!result.Equals(cardIssuerString))
                {
                    _log.Debug($"Mapped cardIssuer '{cardIssuerString}' to '{result}'.");
                    return result;
                }
            }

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
        {
            // for xmlserialization
        }

        public string FromRegEx { get; set; }

        public string To { get; set; }

        public override string ToString() => "FromReqEx: " + FromRegEx + " => To: " + To;
    }
}

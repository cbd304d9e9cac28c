using System.Collections.Generic;
using System.Text.RegularExpressions;
using log4net;

namespace TORMEVEL.Integrations.Nets.Protocols
{
    /// <summary>
    /// Rewrites card issuer names with configured regex mappings; a null mapping list gives an
    /// empty one.
    /// </summary>
    public class CardIssuerMapper
    {
        private readonly log4net.ILog _log = LogManager.GetLogger(typeof(CardIssuerMapper));
        /// <summary>
        /// The constructor of a CardIssuerMapper object accepting a list of RegexMappings given as parameter
        /// </summary>
        public CardIssuerMapper(List<RegexMapping> mappings)
        {
            _regExMappings = mappings;
            if (_regExMappings == null)
            {
                _regExMappings = new List<RegexMapping>();
            }
                
            _log.Debug($"CardIssuerMapper initiated with {_regExMappings.Count} number of mappings.");
            _log.Debug("Mappings: " + ConvertMappingListToString());
        }

        private string ConvertMappingListToString()
        {
            return string.Join(", ", _regExMappings).Trim(',');
        }

        /// <summary>
        /// A list of RegexMappings being available for mapping input string to result string 
        /// </summary>
        private List<RegexMapping> _regExMappings = new List<RegexMapping>();

        /// <summary>
        /// Tries to map the input string parameter to one of the RegexMappings if possible, otherwise return the input string unchanged
        /// </summary>
        public string Transform(string cardIssuerString)
        {
            if(cardIssuerString == null)
            {
                return null;
            }
            // Mappings are tried in list order and the first one that changes the text wins; a
            // match that gives back identical text counts as no match.
            foreach (RegexMapping scheme in _regExMappings)
            {
                var mapped = Regex.Replace(input: cardIssuerString, pattern: scheme.FromRegEx, replacement: scheme.To, options: RegexOptions.IgnoreCase);
                if (!mapped.Equals(cardIssuerString))
                {
                    _log.Debug("Mapped cardIssuer '" + cardIssuerString + "' to '" + mapped + "'.");
                    return mapped;
                }
            }
            return cardIssuerString;
        }
    }

    /// <summary>
    /// Contains a Regular Expression and a respective replacement string
    /// </summary>
    public class RegexMapping
    {
        /// <summary>
        /// The constructor of a RegexMapping accepting a Regular Expression as first argument and a replacement string as the second argument
        /// </summary>
        public RegexMapping(string fromRegEx, string to)
        {
            FromRegEx = fromRegEx;
            To = to;
        }

        /// <summary>
        /// Empty constructor of a RegexMapping
        /// </summary>
        public RegexMapping() { }

        /// <summary>
        /// Gets or sets the regular expression to be mapped from (input to check again for regex match)
        /// </summary>
        public string FromRegEx { get;set; }

        /// <summary>
        /// Gets or sets the replacement property (used if the regex epression got a match)
        /// </summary>
        public string To { get; set; }

        public override string ToString() => $"FromReqEx: {this.FromRegEx} => To: {this.To}";
    }
}

/*
 * Rewrites a card issuer name using an ordered list of case-insensitive regex replacements. The
 * first replacement that changes the input wins.
 */
using log4net;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TORMEVEL.Integrations.Adyen
{
  public class CardIssuerMapper
  {
    private readonly ILog _log = LogManager.GetLogger(typeof(CardIssuerMapper));
    private List<RegexMapping> _regExMappings = new List<RegexMapping>();

    public CardIssuerMapper(List<RegexMapping> mappings)
    {
      _regExMappings = mappings;
      // A null list becomes empty, so Transform then returns every input unchanged.
      if (_regExMappings == null)
      {
        _regExMappings = new List<RegexMapping>();
      }
      _log.Debug($"CardIssuerMapper initiated with {_regExMappings.Count} number of mappings.");
      _log.Debug($"Mappings: {ConvertMappingListToString()}");
    }

    private string ConvertMappingListToString()
    {
      return string.Join(", ", _regExMappings).Trim(',');
    }

    public string Transform(string cardIssuerString)
    {
      if (cardIssuerString == null)
      {
        return null;
      }
      // Later mappings are never tried once one changes the string; e.g. a mapping from "^visa.*"
      // to "VISA" turns "Visa Debit" into "VISA".
      foreach (var mapping in _regExMappings)
      {
        var mappedVal = Regex.Replace(cardIssuerString, mapping.FromRegEx, mapping.To, RegexOptions.IgnoreCase);
        if (!mappedVal.Equals(cardIssuerString))
        {
          _log.Debug($"Mapped cardIssuer '{cardIssuerString}' to '{mappedVal}'.");
          return mappedVal;
        }
      }

      return cardIssuerString;
    }
  }
}

/*
 * Holds one pattern and its replacement for the card issuer mapper, printed in its log line.
 */
namespace TORMEVEL.Integrations.Adyen
{
  public class RegexMapping
  {
    public RegexMapping(string fromRegEx, string to)
    {
      FromRegEx = fromRegEx;
      To = to;
    }

    public RegexMapping()
    {
    }

    public string FromRegEx { get; set; }
    public string To { get; set; }

    public override string ToString()
    {
      return $"FromReqEx: {FromRegEx} => To: {To}";
    }
  }
}

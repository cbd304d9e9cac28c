/*
 * Serializes as element text holding the identifier, with Type as an attribute.
 */
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages
{
  public class TransactionUid
  {
    [XmlAttribute("Type")]
    public string Type { get; set; }

    [XmlText]
    public string Value { get; set; }
  }
}

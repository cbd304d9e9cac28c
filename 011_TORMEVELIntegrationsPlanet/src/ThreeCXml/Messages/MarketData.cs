/*
 * Shapes market data for XmlSerializer: a Type attribute, then a Data wrapper element holding one
 * Data child per item.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.Planet.ThreeCXml.Messages
{
  public class MarketData
  {
    [XmlAttribute("Type")]
    public string Type { get; set; }

    [XmlArrayItem("Data")]
    public List<DataObject> Data { get; set; }

    /// <summary>
    /// One item, with its tag as an attribute and its value as element text.
    /// </summary>
    public class DataObject
    {
      [XmlAttribute("tag")]
      public string Tag { get; set; }

      [XmlText]
      public string Value { get; set; }
    }
  }
}

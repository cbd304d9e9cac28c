/*
 * Marks a property for serialization as an XML element with the given name, and adds an IsOptional
 * flag that starts as false.
 */
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.Planet.ThreeCXml
{
    public class Three3CXmlFieldAttribute : XmlElementAttribute, IThree3CXmlField
    {
        public Three3CXmlFieldAttribute(string elementName)
        {
            this.ElementName = elementName;
            this.IsOptional = false;
        }

        public bool IsOptional { get; set; }
    }
}

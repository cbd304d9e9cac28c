/*
 * Marks a property for serialization as an XML attribute with the given name, and adds an
 * IsOptional flag that starts as false.
 */
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.Planet.ThreeCXml
{
    public class Three3CXmlHeaderFieldAttribute : XmlAttributeAttribute, IThree3CXmlField
    {
        public Three3CXmlHeaderFieldAttribute(string elementName) : base(elementName)
        {
            this.IsOptional = false;
        }

        public bool IsOptional { get; set; }
    }
}

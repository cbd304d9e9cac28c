/*
 * Response amounts; AuthorizedAmount is read from an XML attribute.
 */
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    public class AmountsRespType
    {
        [XmlAttribute]
        public decimal AuthorizedAmount { get; set; }
    }
}

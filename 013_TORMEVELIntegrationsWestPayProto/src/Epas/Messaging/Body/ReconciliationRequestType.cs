/*
 * Reconciliation request body; ReconciliationType is sent as a single XML attribute.
 */
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body
{
    public class ReconciliationRequestType
    {
        [XmlAttribute]
        public string ReconciliationType { get; set; }
    }
}

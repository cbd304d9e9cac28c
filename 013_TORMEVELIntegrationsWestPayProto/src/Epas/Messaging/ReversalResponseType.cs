/*
 * Body of a ReversalResponse element. ReversedAmountSpecified tells XmlSerializer whether the
 * ReversedAmount attribute was read, or is to be written.
 */
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    public class ReversalResponseType
    {
        public ResponseType Response { get; set; }

        public POIDataType POIData { get; set; }

        [XmlAttribute]
        public decimal ReversedAmount { get; set; }

        [XmlIgnore]
        public bool ReversedAmountSpecified { get; set; }
    }
}

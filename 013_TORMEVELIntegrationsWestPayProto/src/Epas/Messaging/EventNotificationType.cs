using System;
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    /// <summary>
    /// An event the terminal reports on its own, e.g. CardInserted, CardRemoved, Initialised.
    /// </summary>
    public class EventNotificationType
    {
        public string EventDetails { get; set; }

        [XmlAttribute]
        public DateTime TimeStamp { get; set; }

        [XmlAttribute]
        public string EventToNotify { get; set; }

        [XmlAttribute]
        public bool MaintenanceRequiredFlag { get; set; }
    }
}

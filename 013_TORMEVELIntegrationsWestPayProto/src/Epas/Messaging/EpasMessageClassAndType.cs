/*
 * Two small enums for a message's class and its type, with each member mapped by XmlEnum to its
 * XML text.
 */
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    public enum EpasMessageClass
    {
        [XmlEnum("A_MC_SERVICE")]
        Service,
        
        [XmlEnum("E_MC_DEVICE")]
        Device,
        
        [XmlEnum("J_MC_EVENT")]
        Event,
    }

    public enum EpasMessageType
    {
        [XmlEnum("A_MT_REQUEST")]
        Request,

        [XmlEnum("E_MT_RESPONSE")]
        Response,
        
        [XmlEnum("J_MT_NOTIFICATION")]
        Notification
    }
}

using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body
{
    /// <summary>
    /// Body of an admin request: the service the terminal should run.
    /// </summary>
    public class AdminRequestType
    {
        public ServiceIdentificationType ServiceIdentification { get; set; }
    }

    public class ServiceIdentificationType
    {
        [XmlText]
        public string Value { get; set; }
    }
}

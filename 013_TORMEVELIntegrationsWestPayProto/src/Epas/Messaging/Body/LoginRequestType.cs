using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging.Body
{
    /// <summary>
    /// Body of a login: who the sale system is, and the hosts the terminal should use.
    /// </summary>
    public class LoginRequestType
    {
        public System.DateTime DateTime { get; set; }

        public SaleSoftwareType SaleSoftware { get; set; }

        public ConfigDataType ConfigData { get; set; }

        [XmlAttribute]
        public string OperatorID { get; set; }

        [XmlAttribute]
        public string OperatorLanguage { get; set; }

        [XmlAttribute]
        public string ShiftNumber { get; set; }
    }

    public class SaleSoftwareType
    {
        [XmlAttribute]
        public string ManufacturerID { get; set; }

        [XmlAttribute]
        public string ApplicationName { get; set; }

        [XmlAttribute]
        public string SoftwareVersion { get; set; }

        [XmlAttribute]
        public string CertificationCode { get; set; }
    }

    /// <summary>
    /// The terminal's configuration host (PPL) and transaction host (SPDH).
    /// </summary>
    public class ConfigDataType
    {
        [XmlAttribute]
        public string ConfigFile { get; set; }

        [XmlAttribute]
        public string ConfigHostAddress { get; set; }

        [XmlAttribute]
        public string TxnHostAddress { get; set; }
    }
}

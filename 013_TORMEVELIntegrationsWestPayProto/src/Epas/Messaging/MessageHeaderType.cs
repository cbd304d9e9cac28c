using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    [Serializable]
    [GeneratedCode("xsd", "4.6.1055.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public class MessageHeaderType
    {
        private string protocolVersionField;

        private string messageClassField;

        private string messageCategoryField;

        private string messageTypeField;

        private string serviceIDField;

        private string deviceIDField;

        private string workstationIDField;

        private string pOIIDField;

        [XmlAttribute]
        public string ProtocolVersion
        {
            get
            {
                return protocolVersionField;
            }
            set
            {
                protocolVersionField = value;
            }
        }

        [XmlAttribute]
        public string MessageClass
        {
            get
            {
                return messageClassField;
            }
            set
            {
                messageClassField = value;
            }
        }

        [XmlAttribute]
        public string MessageCategory
        {
            get
            {
                return messageCategoryField;
            }
            set
            {
                messageCategoryField = value;
            }
        }

        [XmlAttribute]
        public string MessageType
        {
            get
            {
                return messageTypeField;
            }
            set
            {
                messageTypeField = value;
            }
        }

        [XmlAttribute]
        public string ServiceID
        {
            get
            {
                return serviceIDField;
            }
            set
            {
                serviceIDField = value;
            }
        }

        [XmlAttribute]
        public string DeviceID
        {
            get
            {
                return deviceIDField;
            }
            set
            {
                deviceIDField = value;
            }
        }

        [XmlAttribute]
        public string WorkstationID
        {
            get
            {
                return workstationIDField;
            }
            set
            {
                workstationIDField = value;
            }
        }

        [XmlAttribute]
        public string POIID
        {
            get
            {
                return pOIIDField;
            }
            set
            {
                pOIIDField = value;
            }
        }
    }
}

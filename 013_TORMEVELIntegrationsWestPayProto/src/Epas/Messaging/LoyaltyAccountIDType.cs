using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    [Serializable]
    [GeneratedCode("xsd", "4.6.1055.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public class LoyaltyAccountIDType
    {
        private string loyaltyIDField;

        private string[] entryMethodField;

        private string identificationTypeField;

        private string identificationSupportField;

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string LoyaltyID
        {
            get
            {
                return loyaltyIDField;
            }
            set
            {
                loyaltyIDField = value;
            }
        }

        [XmlAttribute]
        public string[] EntryMethod
        {
            get
            {
                return entryMethodField;
            }
            set
            {
                entryMethodField = value;
            }
        }

        [XmlAttribute]
        public string IdentificationType
        {
            get
            {
                return identificationTypeField;
            }
            set
            {
                identificationTypeField = value;
            }
        }

        [XmlAttribute]
        public string IdentificationSupport
        {
            get
            {
                return identificationSupportField;
            }
            set
            {
                identificationSupportField = value;
            }
        }
    }
}

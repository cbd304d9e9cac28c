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
    public class CardDataType
    {
        private ContentInformationType protectedCardDataField;

        private SensitiveCardDataType sensitiveCardDataField;

        private string paymentBrandField;

        private string maskedPANField;

        private string[] entryMethodField;

        private string cardCountryCodeField;

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public ContentInformationType ProtectedCardData
        {
            get
            {
                return protectedCardDataField;
            }
            set
            {
                protectedCardDataField = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public SensitiveCardDataType SensitiveCardData
        {
            get
            {
                return sensitiveCardDataField;
            }
            set
            {
                sensitiveCardDataField = value;
            }
        }

        [XmlAttribute]
        public string PaymentBrand
        {
            get
            {
                return paymentBrandField;
            }
            set
            {
                paymentBrandField = value;
            }
        }

        [XmlAttribute]
        public string MaskedPAN
        {
            get
            {
                return maskedPANField;
            }
            set
            {
                maskedPANField = value;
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
        public string CardCountryCode
        {
            get
            {
                return cardCountryCodeField;
            }
            set
            {
                cardCountryCodeField = value;
            }
        }
    }
}

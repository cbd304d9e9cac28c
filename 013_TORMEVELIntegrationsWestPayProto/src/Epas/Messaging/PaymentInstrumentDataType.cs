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
    public class PaymentInstrumentDataType
    {
        private CardDataType cardDataField;

        private CheckDataType checkDataField;

        private MobileDataType mobileDataField;

        private string paymentInstrumentTypeField;

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public CardDataType CardData
        {
            get
            {
                return cardDataField;
            }
            set
            {
                cardDataField = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public CheckDataType CheckData
        {
            get
            {
                return checkDataField;
            }
            set
            {
                checkDataField = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public MobileDataType MobileData
        {
            get
            {
                return mobileDataField;
            }
            set
            {
                mobileDataField = value;
            }
        }

        [XmlAttribute]
        public string PaymentInstrumentType
        {
            get
            {
                return paymentInstrumentTypeField;
            }
            set
            {
                paymentInstrumentTypeField = value;
            }
        }
    }
}

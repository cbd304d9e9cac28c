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
    public class PaymentResponseType
    {
        private ResponseType responseField;

        private POIDataType pOIDataField;

        private PaymentResultType paymentResultField;

        private LoyaltyResultType[] loyaltyResultField;

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public ResponseType Response
        {
            get
            {
                return responseField;
            }
            set
            {
                responseField = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public POIDataType POIData
        {
            get
            {
                return pOIDataField;
            }
            set
            {
                pOIDataField = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public PaymentResultType PaymentResult
        {
            get
            {
                return paymentResultField;
            }
            set
            {
                paymentResultField = value;
            }
        }

        [XmlElement("LoyaltyResult", Form = XmlSchemaForm.Unqualified)]
        public LoyaltyResultType[] LoyaltyResult
        {
            get
            {
                return loyaltyResultField;
            }
            set
            {
                loyaltyResultField = value;
            }
        }
    }
}

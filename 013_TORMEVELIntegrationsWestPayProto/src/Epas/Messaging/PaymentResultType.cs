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
    public class PaymentResultType
    {
        private PaymentInstrumentDataType paymentInstrumentDataField;

        private AmountsRespType amountsRespField;

        private CurrencyConversionType[] currencyConversionField;

        private string[] allowedProductField;

        private PaymentAcquirerDataType paymentAcquirerDataField;

        private string paymentTypeField;

        private bool merchantOverrideFlagField;

        private string allowedReservationTimePeriodField;

        public PaymentResultType()
        {
            paymentTypeField = "Normal";
            merchantOverrideFlagField = false;
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public PaymentInstrumentDataType PaymentInstrumentData
        {
            get
            {
                return paymentInstrumentDataField;
            }
            set
            {
                paymentInstrumentDataField = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public AmountsRespType AmountsResp
        {
            get
            {
                return amountsRespField;
            }
            set
            {
                amountsRespField = value;
            }
        }

        [XmlElement("CurrencyConversion", Form = XmlSchemaForm.Unqualified)]
        public CurrencyConversionType[] CurrencyConversion
        {
            get
            {
                return currencyConversionField;
            }
            set
            {
                currencyConversionField = value;
            }
        }

        [XmlElement("AllowedProduct", Form = XmlSchemaForm.Unqualified)]
        public string[] AllowedProduct
        {
            get
            {
                return allowedProductField;
            }
            set
            {
                allowedProductField = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public PaymentAcquirerDataType PaymentAcquirerData
        {
            get
            {
                return paymentAcquirerDataField;
            }
            set
            {
                paymentAcquirerDataField = value;
            }
        }

        [XmlAttribute]
        [DefaultValue("Normal")]
        public string PaymentType
        {
            get
            {
                return paymentTypeField;
            }
            set
            {
                paymentTypeField = value;
            }
        }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool MerchantOverrideFlag
        {
            get
            {
                return merchantOverrideFlagField;
            }
            set
            {
                merchantOverrideFlagField = value;
            }
        }

        [XmlAttribute(DataType = "integer")]
        public string AllowedReservationTimePeriod
        {
            get
            {
                return allowedReservationTimePeriodField;
            }
            set
            {
                allowedReservationTimePeriodField = value;
            }
        }
    }
}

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
    public class LoyaltyResultType
    {
        private LoyaltyAccountType loyaltyAccountField;

        private LoyaltyAmountType loyaltyAmountField;

        private LoyaltyAcquirerDataType loyaltyAcquirerDataField;

        private RebatesType rebatesField;

        private decimal currentBalanceField;

        private bool currentBalanceFieldSpecified;

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public LoyaltyAccountType LoyaltyAccount
        {
            get
            {
                return loyaltyAccountField;
            }
            set
            {
                loyaltyAccountField = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public LoyaltyAmountType LoyaltyAmount
        {
            get
            {
                return loyaltyAmountField;
            }
            set
            {
                loyaltyAmountField = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public LoyaltyAcquirerDataType LoyaltyAcquirerData
        {
            get
            {
                return loyaltyAcquirerDataField;
            }
            set
            {
                loyaltyAcquirerDataField = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public RebatesType Rebates
        {
            get
            {
                return rebatesField;
            }
            set
            {
                rebatesField = value;
            }
        }

        [XmlAttribute]
        public decimal CurrentBalance
        {
            get
            {
                return currentBalanceField;
            }
            set
            {
                currentBalanceField = value;
            }
        }

        [XmlIgnore]
        public bool CurrentBalanceSpecified
        {
            get
            {
                return currentBalanceFieldSpecified;
            }
            set
            {
                currentBalanceFieldSpecified = value;
            }
        }
    }
}

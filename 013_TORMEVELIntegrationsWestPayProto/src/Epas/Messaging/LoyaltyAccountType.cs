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
    public class LoyaltyAccountType
    {
        private LoyaltyAccountIDType loyaltyAccountIDField;

        private string loyaltyBrandField;

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public LoyaltyAccountIDType LoyaltyAccountID
        {
            get
            {
                return loyaltyAccountIDField;
            }
            set
            {
                loyaltyAccountIDField = value;
            }
        }

        [XmlAttribute]
        public string LoyaltyBrand
        {
            get
            {
                return loyaltyBrandField;
            }
            set
            {
                loyaltyBrandField = value;
            }
        }
    }
}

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
    public class LoyaltyAcquirerDataType
    {
        private string approvalCodeField;

        private TransactionIdentificationType loyaltyTransactionIDLoyaltyField;

        private string loyaltyAcquirerIDField;

        private string reconciliationIDField;

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string ApprovalCode
        {
            get
            {
                return approvalCodeField;
            }
            set
            {
                approvalCodeField = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public TransactionIdentificationType LoyaltyTransactionIDLoyalty
        {
            get
            {
                return loyaltyTransactionIDLoyaltyField;
            }
            set
            {
                loyaltyTransactionIDLoyaltyField = value;
            }
        }

        [XmlAttribute]
        public string LoyaltyAcquirerID
        {
            get
            {
                return loyaltyAcquirerIDField;
            }
            set
            {
                loyaltyAcquirerIDField = value;
            }
        }

        [XmlAttribute]
        public string ReconciliationID
        {
            get
            {
                return reconciliationIDField;
            }
            set
            {
                reconciliationIDField = value;
            }
        }
    }
}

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
    public class RebatesType
    {
        private decimal totalRebateField;

        private bool totalRebateFieldSpecified;

        private string rebateLabelField;

        private SaleItemRebateType[] saleItemRebateField;

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public decimal TotalRebate
        {
            get
            {
                return totalRebateField;
            }
            set
            {
                totalRebateField = value;
            }
        }

        [XmlIgnore]
        public bool TotalRebateSpecified
        {
            get
            {
                return totalRebateFieldSpecified;
            }
            set
            {
                totalRebateFieldSpecified = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string RebateLabel
        {
            get
            {
                return rebateLabelField;
            }
            set
            {
                rebateLabelField = value;
            }
        }

        [XmlElement("SaleItemRebate", Form = XmlSchemaForm.Unqualified)]
        public SaleItemRebateType[] SaleItemRebate
        {
            get
            {
                return saleItemRebateField;
            }
            set
            {
                saleItemRebateField = value;
            }
        }
    }
}

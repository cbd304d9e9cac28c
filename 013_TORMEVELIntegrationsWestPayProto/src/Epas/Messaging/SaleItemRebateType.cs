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
    public class SaleItemRebateType
    {
        private string unitOfMeasureField;

        private decimal quantityField;

        private bool quantityFieldSpecified;

        private string rebateLabelField;

        private string itemIDField;

        private string productCodeField;

        private decimal itemAmountField;

        private bool itemAmountFieldSpecified;

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string UnitOfMeasure
        {
            get
            {
                return unitOfMeasureField;
            }
            set
            {
                unitOfMeasureField = value;
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public decimal Quantity
        {
            get
            {
                return quantityField;
            }
            set
            {
                quantityField = value;
            }
        }

        [XmlIgnore]
        public bool QuantitySpecified
        {
            get
            {
                return quantityFieldSpecified;
            }
            set
            {
                quantityFieldSpecified = value;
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

        [XmlAttribute(DataType = "integer")]
        public string ItemID
        {
            get
            {
                return itemIDField;
            }
            set
            {
                itemIDField = value;
            }
        }

        [XmlAttribute]
        public string ProductCode
        {
            get
            {
                return productCodeField;
            }
            set
            {
                productCodeField = value;
            }
        }

        [XmlAttribute]
        public decimal ItemAmount
        {
            get
            {
                return itemAmountField;
            }
            set
            {
                itemAmountField = value;
            }
        }

        [XmlIgnore]
        public bool ItemAmountSpecified
        {
            get
            {
                return itemAmountFieldSpecified;
            }
            set
            {
                itemAmountFieldSpecified = value;
            }
        }
    }
}

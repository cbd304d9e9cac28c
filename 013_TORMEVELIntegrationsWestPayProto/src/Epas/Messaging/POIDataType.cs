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
    public class POIDataType
    {
        private TransactionIdentificationType pOITransactionIDField;

        private string batchIDField;

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public TransactionIdentificationType POITransactionID
        {
            get
            {
                return pOITransactionIDField;
            }
            set
            {
                pOITransactionIDField = value;
            }
        }

        [XmlAttribute]
        public string BatchID
        {
            get
            {
                return batchIDField;
            }
            set
            {
                batchIDField = value;
            }
        }
    }
}

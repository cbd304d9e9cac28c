using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging
{
    [Serializable]
    [GeneratedCode("xsd", "4.6.1055.0")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public class TransactionIdentificationType
    {
        private string transactionIDField;

        private System.DateTime timeStampField;

        [XmlAttribute]
        public string TransactionID
        {
            get
            {
                return transactionIDField;
            }
            set
            {
                transactionIDField = value;
            }
        }

        [XmlAttribute]
        public System.DateTime TimeStamp
        {
            get
            {
                return timeStampField;
            }
            set
            {
                timeStampField = value;
            }
        }
    }
}

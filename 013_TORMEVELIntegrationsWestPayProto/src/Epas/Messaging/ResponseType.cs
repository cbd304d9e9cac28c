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
    public class ResponseType
    {
        private string additionalResponseField;

        private string resultField;

        private string errorConditionField;

        [XmlElement(Form = XmlSchemaForm.Unqualified)]
        public string AdditionalResponse
        {
            get
            {
                return additionalResponseField;
            }
            set
            {
                additionalResponseField = value;
            }
        }

        [XmlAttribute]
        public string Result
        {
            get
            {
                return resultField;
            }
            set
            {
                resultField = value;
            }
        }

        [XmlAttribute]
        public string ErrorCondition
        {
            get
            {
                return errorConditionField;
            }
            set
            {
                errorConditionField = value;
            }
        }
    }
}

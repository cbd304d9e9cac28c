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
    public class PresentCardResponseType
    {
        private ResponseType responseField;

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
    }
}

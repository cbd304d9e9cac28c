using System.Xml.Serialization;
using System;

namespace TORMEVEL.PaymentHandlers.ChipDNA
{
    [Serializable()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class TmsCollectionConfigurationType
    {
        private TmsServerConfigurationType[] serversField;

        [XmlArrayItem("Server", IsNullable = false)]
        public TmsServerConfigurationType[] Servers
        {
            get { return this.serversField; }
            set { this.serversField = value; }
        }
    }
}

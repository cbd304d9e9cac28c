namespace TORMEVEL.PaymentHandlers.ChipDNA
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute("ChipDnaServerConfiguration", Namespace = "", IsNullable = false)]
    public partial class ChipDnaServerConfigurationType {
    
        private string applicationIdentifierField;
    
        private string machineNameField;
    
        private string socketField;
    
        private TerminalConfigurationType[] terminalsField;

        private TmsCollectionConfigurationType tmsField;

        private string versionField;
    
        /// <remarks/>
        public string ApplicationIdentifier {
            get {
                return this.applicationIdentifierField;
            }
            set {
                this.applicationIdentifierField = value;
            }
        }
    
        /// <remarks/>
        public string MachineName {
            get {
                return this.machineNameField;
            }
            set {
                this.machineNameField = value;
            }
        }
    
        /// <remarks/>
        public string Socket {
            get {
                return this.socketField;
            }
            set {
                this.socketField = value;
            }
        }
    
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Terminal", IsNullable=false)]
        public TerminalConfigurationType[] Terminals {
            get {
                return this.terminalsField;
            }
            set {
                this.terminalsField = value;
            }
        }

        [XmlElement("Tms")]
        public TmsCollectionConfigurationType Tms
        {
            get => tmsField;
            set => tmsField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
    }
}

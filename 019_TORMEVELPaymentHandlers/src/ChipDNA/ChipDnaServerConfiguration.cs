#pragma warning disable 1591

namespace TORMEVEL.PaymentHandlers.ChipDNA
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute("ChipDnaServer", Namespace="", IsNullable=false)]
    public class ChipDnaServerConfigurationType {
        
        private string machineNameField;
        
        private string applicationIdentifierField;
        
        private string socketField;
        
        private TerminalConfigurationType[] terminalsField;
        
        private TmsCollectionConfigurationType tmsField;
        
        private string versionField;
        
        public string MachineName {
            get {
                return this.machineNameField;
            }
            set {
                this.machineNameField = value;
            }
        }
        
        public string ApplicationIdentifier {
            get {
                return this.applicationIdentifierField;
            }
            set {
                this.applicationIdentifierField = value;
            }
        }
        
        public string Socket {
            get {
                return this.socketField;
            }
            set {
                this.socketField = value;
            }
        }
        
        [System.Xml.Serialization.XmlArrayItemAttribute("Terminal", IsNullable=false)]
        public TerminalConfigurationType[] Terminals {
            get {
                return this.terminalsField;
            }
            set {
                this.terminalsField = value;
            }
        }
        
        public TmsCollectionConfigurationType Tms {
            get {
                return this.tmsField;
            }
            set {
                this.tmsField = value;
            }
        }
        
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

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class TerminalConfigurationType {
        
        private string terminalIdField;
        
        private string transactionKeyField;
        
        private PaymentDeviceConfigurationType[] paymentDevicesField;
        
        public string TerminalId {
            get {
                return this.terminalIdField;
            }
            set {
                this.terminalIdField = value;
            }
        }
        
        public string TransactionKey {
            get {
                return this.transactionKeyField;
            }
            set {
                this.transactionKeyField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("PaymentDevice", IsNullable=false)]
        public PaymentDeviceConfigurationType[] PaymentDevices {
            get {
                return this.paymentDevicesField;
            }
            set {
                this.paymentDevicesField = value;
            }
        }
    }
}

#pragma warning restore 1591

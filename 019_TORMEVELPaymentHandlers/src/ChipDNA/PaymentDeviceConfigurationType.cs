using System;
namespace TORMEVEL.PaymentHandlers.ChipDNA
{
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class PaymentDeviceConfigurationType {
        
        private string modelField;
        
        private string idField;
        
        private string protocolField;
        
        private string portField;
        
        private string baudrateField;
        
        private string parityField;
        
        private string stopbitsField;
        
        private string databitsField;

        private string standbyMessageField;

        /// <remarks/>
        public string Model {
            get {
                return this.modelField;
            }
            set {
                this.modelField = value;
            }
        }
        
        /// <remarks/>
        public string Id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        /// <remarks/>
        public string Protocol {
            get {
                return this.protocolField;
            }
            set {
                this.protocolField = value;
            }
        }
        
        /// <remarks/>
        public string Port {
            get {
                return this.portField;
            }
            set {
                this.portField = value;
            }
        }
        
        /// <remarks/>
        public string Baudrate {
            get {
                return this.baudrateField;
            }
            set {
                this.baudrateField = value;
            }
        }
        
        /// <remarks/>
        public string Parity {
            get {
                return this.parityField;
            }
            set {
                this.parityField = value;
            }
        }
        
        /// <remarks/>
        public string Stopbits {
            get {
                return this.stopbitsField;
            }
            set {
                this.stopbitsField = value;
            }
        }
        
        /// <remarks/>
        public string Databits {
            get {
                return this.databitsField;
            }
            set {
                this.databitsField = value;
            }
        }
        
        public string StandbyMessage {
            get {
                return this.standbyMessageField;
            }
            set {
                this.standbyMessageField = value;
            }
        }
    }
}

namespace TORMEVEL.PaymentHandlers.ChipDNA
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public partial class TerminalConfigurationType {
        
        private string terminalIdField;
        
        private string transactionKeyField;
        
        private PaymentDeviceConfigurationType[] paymentDevicesField;
        
        /// <remarks/>
        public string TerminalId {
            get {
                return this.terminalIdField;
            }
            set {
                this.terminalIdField = value;
            }
        }
        
        /// <remarks/>
        public string TransactionKey {
            get {
                return this.transactionKeyField;
            }
            set {
                this.transactionKeyField = value;
            }
        }
        
        /// <remarks/>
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

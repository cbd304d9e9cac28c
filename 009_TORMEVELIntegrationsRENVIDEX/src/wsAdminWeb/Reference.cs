namespace TORMEVEL.Integrations.RENVIDEX.wsAdminWeb {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="CommandErrorType", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.Payment.Nets")]
    public enum CommandErrorType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UNKNOWN = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RESPONSE_TIMEOUT = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CMD_ERROR = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TERM_DISCONNECTED = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TERM_BUSY = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CARD_INSERTED = 5,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="MonitorState", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.Management.System")]
    public enum MonitorState : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UNKNOWN = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OK = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NOT_DETECTED = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ERROR = 3,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ErrorCondition", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.Payment.Results")]
    public enum ErrorCondition : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Undefined = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Timeout = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Aborted = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Busy = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Cancel = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DeviceOut = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InsertedCard = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InProgress = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MessageFormat = 9,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotAllowed = 10,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotFound = 11,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PaymentRestriction = 12,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Refusal = 13,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnavailableDevice = 14,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvalidCard = 15,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnreachableHost = 16,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WrongPin = 17,
    }
}

namespace TORMEVEL.Integrations.RENVIDEX.wsAdminWeb {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="wsAdminWeb.IKioskAdminWs")]
    public interface IKioskAdminWs {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskAdminWs/UpdateStatus", ReplyAction="http://tempuri.org/IKioskAdminWs/UpdateStatusResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(System.ServiceModel.FaultException), Action="http://tempuri.org/IKioskAdminWs/UpdateStatusFaultExceptionFault", Name="FaultException", Namespace="http://schemas.datacontract.org/2004/07/System.ServiceModel")]
        ServiceStatus UpdateStatus();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskAdminWs/UpdateStatus", ReplyAction="http://tempuri.org/IKioskAdminWs/UpdateStatusResponse")]
        System.Threading.Tasks.Task<ServiceStatus> UpdateStatusAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskAdminWs/PerfomReconciliation", ReplyAction="http://tempuri.org/IKioskAdminWs/PerfomReconciliationResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(CommandFault), Action="http://tempuri.org/IKioskAdminWs/PerfomReconciliationCommandFaultFault", Name="CommandFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidOperationFault), Action="http://tempuri.org/IKioskAdminWs/PerfomReconciliationInvalidOperationFaultFault", Name="InvalidOperationFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(IOFault), Action="http://tempuri.org/IKioskAdminWs/PerfomReconciliationIOFaultFault", Name="IOFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(System.ServiceModel.FaultException), Action="http://tempuri.org/IKioskAdminWs/PerfomReconciliationFaultExceptionFault", Name="FaultException", Namespace="http://schemas.datacontract.org/2004/07/System.ServiceModel")]
        ReconciliationResult PerfomReconciliation();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskAdminWs/PerfomReconciliation", ReplyAction="http://tempuri.org/IKioskAdminWs/PerfomReconciliationResponse")]
        System.Threading.Tasks.Task<ReconciliationResult> PerfomReconciliationAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskAdminWs/SetKioskState", ReplyAction="http://tempuri.org/IKioskAdminWs/SetKioskStateResponse")]
        void SetKioskState(KioskState state);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskAdminWs/SetKioskState", ReplyAction="http://tempuri.org/IKioskAdminWs/SetKioskStateResponse")]
        System.Threading.Tasks.Task SetKioskStateAsync(KioskState state);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskAdminWs/SetApplicationInsightsLoggingParameters", ReplyAction="http://tempuri.org/IKioskAdminWs/SetApplicationInsightsLoggingParametersRespo" +
            "nse")]
        void SetApplicationInsightsLoggingParameters(string instrumentationKey, string logLevel, string deviceId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskAdminWs/SetApplicationInsightsLoggingParameters", ReplyAction="http://tempuri.org/IKioskAdminWs/SetApplicationInsightsLoggingParametersRespo" +
            "nse")]
        System.Threading.Tasks.Task SetApplicationInsightsLoggingParametersAsync(string instrumentationKey, string logLevel, string deviceId);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class KioskAdminWsClient : System.ServiceModel.ClientBase<TORMEVEL.Integrations.RENVIDEX.wsAdminWeb.IKioskAdminWs>, TORMEVEL.Integrations.RENVIDEX.wsAdminWeb.IKioskAdminWs {
        
        public KioskAdminWsClient() {
        }
        
        public KioskAdminWsClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public KioskAdminWsClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public KioskAdminWsClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public KioskAdminWsClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public ServiceStatus UpdateStatus() {
            return base.Channel.UpdateStatus();
        }
        
        public System.Threading.Tasks.Task<ServiceStatus> UpdateStatusAsync() {
            return base.Channel.UpdateStatusAsync();
        }
        
        public ReconciliationResult PerfomReconciliation() {
            return base.Channel.PerfomReconciliation();
        }
        
        public System.Threading.Tasks.Task<ReconciliationResult> PerfomReconciliationAsync() {
            return base.Channel.PerfomReconciliationAsync();
        }
        
        public void SetKioskState(KioskState state) {
            base.Channel.SetKioskState(state);
        }
        
        public System.Threading.Tasks.Task SetKioskStateAsync(KioskState state) {
            return base.Channel.SetKioskStateAsync(state);
        }
        
        public void SetApplicationInsightsLoggingParameters(string instrumentationKey, string logLevel, string deviceId) {
            base.Channel.SetApplicationInsightsLoggingParameters(instrumentationKey, logLevel, deviceId);
        }
        
        public System.Threading.Tasks.Task SetApplicationInsightsLoggingParametersAsync(string instrumentationKey, string logLevel, string deviceId) {
            return base.Channel.SetApplicationInsightsLoggingParametersAsync(instrumentationKey, logLevel, deviceId);
        }
    }
}

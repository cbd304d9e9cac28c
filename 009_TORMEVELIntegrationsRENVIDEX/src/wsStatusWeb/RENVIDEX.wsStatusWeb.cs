namespace TORMEVEL.Integrations.RENVIDEX.wsStatusWeb
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="wsStatusWeb.IKioskStatusWs")]
    public interface IKioskStatusWs
    {
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskStatusWs/GetVersion", ReplyAction="http://tempuri.org/IKioskStatusWs/GetVersionResponse")]
        string GetVersion();

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskStatusWs/GetVersion", ReplyAction="http://tempuri.org/IKioskStatusWs/GetVersionResponse")]
        System.Threading.Tasks.Task<string> GetVersionAsync();

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskStatusWs/GetKioskState", ReplyAction="http://tempuri.org/IKioskStatusWs/GetKioskStateResponse")]
        TORMEVEL.Integrations.RENVIDEX.wsStatusWeb.KioskState GetKioskState();

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskStatusWs/GetKioskState", ReplyAction="http://tempuri.org/IKioskStatusWs/GetKioskStateResponse")]
        System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsStatusWeb.KioskState> GetKioskStateAsync();

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskStatusWs/GetLastKnownStatus", ReplyAction="http://tempuri.org/IKioskStatusWs/GetLastKnownStatusResponse")]
        TORMEVEL.Integrations.RENVIDEX.wsStatusWeb.ServiceStatus GetLastKnownStatus();

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskStatusWs/GetLastKnownStatus", ReplyAction="http://tempuri.org/IKioskStatusWs/GetLastKnownStatusResponse")]
        System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsStatusWeb.ServiceStatus> GetLastKnownStatusAsync();

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskStatusWs/GetLastKnownPrinterStatus", ReplyAction="http://tempuri.org/IKioskStatusWs/GetLastKnownPrinterStatusResponse")]
        TORMEVEL.Integrations.RENVIDEX.wsStatusWeb.PrinterStatus GetLastKnownPrinterStatus();

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskStatusWs/GetLastKnownPrinterStatus", ReplyAction="http://tempuri.org/IKioskStatusWs/GetLastKnownPrinterStatusResponse")]
        System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsStatusWeb.PrinterStatus> GetLastKnownPrinterStatusAsync();

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskStatusWs/GetLastKnownTerminalStatus", ReplyAction="http://tempuri.org/IKioskStatusWs/GetLastKnownTerminalStatusResponse")]
        TORMEVEL.Integrations.RENVIDEX.wsStatusWeb.TerminalStatus GetLastKnownTerminalStatus();

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskStatusWs/GetLastKnownTerminalStatus", ReplyAction="http://tempuri.org/IKioskStatusWs/GetLastKnownTerminalStatusResponse")]
        System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsStatusWeb.TerminalStatus> GetLastKnownTerminalStatusAsync();
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="MonitorState", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.Management.System")]
    public enum MonitorState : int
    {
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UNKNOWN = 0,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OK = 1,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NOT_DETECTED = 2,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ERROR = 3,
    }
}

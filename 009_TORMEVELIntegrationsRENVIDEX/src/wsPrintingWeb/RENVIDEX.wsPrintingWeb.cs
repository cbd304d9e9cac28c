namespace TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="wsPrintingWeb.IKioskPrinterWs")]
    public interface IKioskPrinterWs
    {
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPrinterWs/PrintOrderReceipt", ReplyAction="http://tempuri.org/IKioskPrinterWs/PrintOrderReceiptResponse")]
        TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.PrintResult PrintOrderReceipt(TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.OrderReceipt receipt, TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.KioskReceiptRequest kioskRequestedReceipt, System.Nullable<bool> useRestaurantPrinter);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPrinterWs/PrintOrderReceipt", ReplyAction="http://tempuri.org/IKioskPrinterWs/PrintOrderReceiptResponse")]
        System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.PrintResult> PrintOrderReceiptAsync(TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.OrderReceipt receipt, TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.KioskReceiptRequest kioskRequestedReceipt, System.Nullable<bool> useRestaurantPrinter);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPrinterWs/PrintReceipt", ReplyAction="http://tempuri.org/IKioskPrinterWs/PrintReceiptResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.NotImplementedFault), Action="http://tempuri.org/IKioskPrinterWs/PrintReceiptNotImplementedFaultFault", Name="NotImplementedFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.AggregateFault), Action="http://tempuri.org/IKioskPrinterWs/PrintReceiptAggregateFaultFault", Name="AggregateFault", Namespace="http://schemas.datacontract.org/2004/07/ACE.BusinessModels")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.ArgumentOutOfRangeFault), Action="http://tempuri.org/IKioskPrinterWs/PrintReceiptArgumentOutOfRangeFaultFault", Name="ArgumentOutOfRangeFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.ArgumentFault), Action="http://tempuri.org/IKioskPrinterWs/PrintReceiptArgumentFaultFault", Name="ArgumentFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.Payment.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.CommandFault), Action="http://tempuri.org/IKioskPrinterWs/PrintReceiptCommandFaultFault", Name="CommandFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.InvalidOperationFault), Action="http://tempuri.org/IKioskPrinterWs/PrintReceiptInvalidOperationFaultFault", Name="InvalidOperationFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.IOFault), Action="http://tempuri.org/IKioskPrinterWs/PrintReceiptIOFaultFault", Name="IOFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.NotSupportedFault), Action="http://tempuri.org/IKioskPrinterWs/PrintReceiptNotSupportedFaultFault", Name="NotSupportedFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        void PrintReceipt(TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.IntermediateReceipt receipt, int StoreID, string KioskID, TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.ReceiptTarget ReceiptTarget, TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.ReceiptType ReceiptType);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPrinterWs/PrintReceipt", ReplyAction="http://tempuri.org/IKioskPrinterWs/PrintReceiptResponse")]
        System.Threading.Tasks.Task PrintReceiptAsync(TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.IntermediateReceipt receipt, int StoreID, string KioskID, TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.ReceiptTarget ReceiptTarget, TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.ReceiptType ReceiptType);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPrinterWs/PrintTransactionReceipt", ReplyAction="http://tempuri.org/IKioskPrinterWs/PrintTransactionReceiptResponse")]
        TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.PrintResult PrintTransactionReceipt(TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.TransactionReceipt receipt);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPrinterWs/PrintTransactionReceipt", ReplyAction="http://tempuri.org/IKioskPrinterWs/PrintTransactionReceiptResponse")]
        System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.PrintResult> PrintTransactionReceiptAsync(TORMEVEL.Integrations.RENVIDEX.wsPrintingWeb.TransactionReceipt receipt);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPrinterWs/IsBezelOutputPaperPresent", ReplyAction="http://tempuri.org/IKioskPrinterWs/IsBezelOutputPaperPresentResponse")]
        bool IsBezelOutputPaperPresent();

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPrinterWs/IsBezelOutputPaperPresent", ReplyAction="http://tempuri.org/IKioskPrinterWs/IsBezelOutputPaperPresentResponse")]
        System.Threading.Tasks.Task<bool> IsBezelOutputPaperPresentAsync();

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPrinterWs/UpdateReceiptTemplates", ReplyAction="http://tempuri.org/IKioskPrinterWs/UpdateReceiptTemplatesResponse")]
        void UpdateReceiptTemplates(byte[] templateArchive);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPrinterWs/UpdateReceiptTemplates", ReplyAction="http://tempuri.org/IKioskPrinterWs/UpdateReceiptTemplatesResponse")]
        System.Threading.Tasks.Task UpdateReceiptTemplatesAsync(byte[] templateArchive);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="CommandErrorType", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.Payment.Nets")]
    public enum CommandErrorType : int
    {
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
}

namespace TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="wsPaymentWeb.IKioskPaymentWs")]
    public interface IKioskPaymentWs
    {
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPaymentWs/RequestPayment", ReplyAction="http://tempuri.org/IKioskPaymentWs/RequestPaymentResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.ArgumentOutOfRangeFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentArgumentOutOfRangeFaultFault", Name="ArgumentOutOfRangeFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.CommandFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentCommandFaultFault", Name="CommandFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.InvalidOperationFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentInvalidOperationFaultFault", Name="InvalidOperationFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.IOFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentIOFaultFault", Name="IOFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(System.ServiceModel.FaultException), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentFaultExceptionFault", Name="FaultException", Namespace="http://schemas.datacontract.org/2004/07/System.ServiceModel")]
        TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentResult RequestPayment(decimal amount);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPaymentWs/RequestPayment", ReplyAction="http://tempuri.org/IKioskPaymentWs/RequestPaymentResponse")]
        System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentResult> RequestPaymentAsync(decimal amount);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentReservation", ReplyAction="http://tempuri.org/IKioskPaymentWs/RequestPaymentReservationResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.ArgumentOutOfRangeFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentReservationArgumentOutOfRangeFault" +
            "Fault", Name="ArgumentOutOfRangeFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.CommandFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentReservationCommandFaultFault", Name="CommandFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.InvalidOperationFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentReservationInvalidOperationFaultF" +
            "ault", Name="InvalidOperationFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.IOFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentReservationIOFaultFault", Name="IOFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(System.ServiceModel.FaultException), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentReservationFaultExceptionFault", Name="FaultException", Namespace="http://schemas.datacontract.org/2004/07/System.ServiceModel")]
        TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentReservationResult RequestPaymentReservation(decimal amount);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentReservation", ReplyAction="http://tempuri.org/IKioskPaymentWs/RequestPaymentReservationResponse")]
        System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentReservationResult> RequestPaymentReservationAsync(decimal amount);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentAnnulment", ReplyAction="http://tempuri.org/IKioskPaymentWs/RequestPaymentAnnulmentResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.ArgumentOutOfRangeFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentAnnulmentArgumentOutOfRangeFaultFault", Name="ArgumentOutOfRangeFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.CommandFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentAnnulmentCommandFaultFault", Name="CommandFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.InvalidOperationFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentAnnulmentInvalidOperationFaultFault", Name="InvalidOperationFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.IOFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentAnnulmentIOFaultFault", Name="IOFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(System.ServiceModel.FaultException), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentAnnulmentFaultExceptionFault", Name="FaultException", Namespace="http://schemas.datacontract.org/2004/07/System.ServiceModel")]
        TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentAnnulmentResult RequestPaymentAnnulment(string transactionToken);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentAnnulment", ReplyAction="http://tempuri.org/IKioskPaymentWs/RequestPaymentAnnulmentResponse")]
        System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentAnnulmentResult> RequestPaymentAnnulmentAsync(string transactionToken);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentReversal", ReplyAction="http://tempuri.org/IKioskPaymentWs/RequestPaymentReversalResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.ArgumentOutOfRangeFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentReversalArgumentOutOfRangeFaultFault", Name="ArgumentOutOfRangeFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.CommandFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentReversalCommandFaultFault", Name="CommandFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.InvalidOperationFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentReversalInvalidOperationFaultFault", Name="InvalidOperationFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.IOFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentReversalIOFaultFault", Name="IOFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(System.ServiceModel.FaultException), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentReversalFaultExceptionFault", Name="FaultException", Namespace="http://schemas.datacontract.org/2004/07/System.ServiceModel")]
        TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentReversalResult RequestPaymentReversal(string transactionToken);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentReversal", ReplyAction="http://tempuri.org/IKioskPaymentWs/RequestPaymentReversalResponse")]
        System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentReversalResult> RequestPaymentReversalAsync(string transactionToken);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentCapture", ReplyAction="http://tempuri.org/IKioskPaymentWs/RequestPaymentCaptureResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.ArgumentOutOfRangeFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentCaptureArgumentOutOfRangeFaultFault", Name="ArgumentOutOfRangeFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.CommandFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentCaptureCommandFaultFault", Name="CommandFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.InvalidOperationFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentCaptureInvalidOperationFaultFault", Name="InvalidOperationFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.IOFault), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentCaptureIOFaultFault", Name="IOFault", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
        [System.ServiceModel.FaultContractAttribute(typeof(System.ServiceModel.FaultException), Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentCaptureFaultExceptionFault", Name="FaultException", Namespace="http://schemas.datacontract.org/2004/07/System.ServiceModel")]
        TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentCaptureResult RequestPaymentCapture(string transactionToken);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKioskPaymentWs/RequestPaymentCapture", ReplyAction="http://tempuri.org/IKioskPaymentWs/RequestPaymentCaptureResponse")]
        System.Threading.Tasks.Task<TORMEVEL.Integrations.RENVIDEX.wsPaymentWeb.PaymentCaptureResult> RequestPaymentCaptureAsync(string transactionToken);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="CardEntryMode", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.Payment.Results")]
    public enum CardEntryMode : int
    {
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unknown = 0,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MagneticStripe = 1,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Chip = 2,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Contactless = 3,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EnteredManually = 4,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="CardholderVerificationMethod", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.Payment.Results")]
    public enum CardholderVerificationMethod : int
    {
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unknown = 0,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Signature = 1,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Pin = 2,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SignatureAndPin = 3,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NoCvmRequired = 4,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 5,
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Failed = 6,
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

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ErrorCondition", Namespace="http://schemas.datacontract.org/2004/07/Kiosk.Payment.Results")]
    public enum ErrorCondition : int
    {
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

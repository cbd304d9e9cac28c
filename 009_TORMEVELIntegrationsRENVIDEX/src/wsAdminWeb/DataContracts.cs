using System.Runtime.Serialization;

namespace TORMEVEL.Integrations.RENVIDEX.wsAdminWeb
{
    // Data contracts of the kiosk admin web service. ReconciliationResult holds the one member of
    // the Nets protocol result (010 Results) that is read, Success; the status types live in
    // wsStatusWeb, where they are read.

    [DataContract(Name = "CommandResultOfReconciliationResultgkZsMAG9", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Nets")]
    public class CommandResultOfReconciliationResultgkZsMAG9
    {
        [DataMember]
        public bool Success { get; set; }
    }

    [DataContract(Name = "ReconciliationResult", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Results")]
    public class ReconciliationResult : CommandResultOfReconciliationResultgkZsMAG9
    {
    }

    /// <summary>
    /// UpdateStatus answers with the whole status, which no caller reads; the members that are read
    /// are in wsStatusWeb.ServiceStatus, and unknown members are skipped when this is read.
    /// </summary>
    [DataContract(Name = "ServiceStatus", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Management.System")]
    public class ServiceStatus
    {
    }

    [DataContract(Name = "KioskState", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Management.System")]
    public enum KioskState : int
    {
        [EnumMember]
        UNKNOWN = 0,
        [EnumMember]
        OPEN = 1,
        [EnumMember]
        CLOSED = 2,
    }

    [DataContract(Name = "CommandFault", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
    public class CommandFault
    {
    }

    [DataContract(Name = "InvalidOperationFault", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
    public class InvalidOperationFault
    {
    }

    [DataContract(Name = "IOFault", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.WebService.Faults")]
    public class IOFault
    {
    }
}

/*
 * Describes, as WCF data contracts, the kiosk status service's snapshot of the box switch, kiosk
 * state, monitor, printers, payment terminal, boot time and version, and wraps its channel in a
 * client. Each type is matched by the Name and Namespace in its attribute, and the terminal types
 * use a different namespace from the rest, so those strings must stay as the service sends them.
 * KioskStatusWsClient forwards each call to the channel and returns the last status the service
 * knows, either whole or just the printer or terminal part.
 */
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace TORMEVEL.Integrations.RENVIDEX.wsStatusWeb
{
    // Data contracts and client of the kiosk status web service. The terminal status has the shape
    // of the Nets protocol's TerminalStatus (010); the box switch states are those of 008.

    [DataContract(Name = "ServiceStatus", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Management.System")]
    public class ServiceStatus
    {
        [DataMember]
        public SwitchStatus BoxSwitchStatus { get; set; }

        [DataMember]
        public KioskState KioskState { get; set; }

        [DataMember]
        public MonitorStatus MonitorStatus { get; set; }

        [DataMember]
        public PrinterStatus PrinterStatus { get; set; }

        /// <summary>
        /// Not nullable, so a missing value reads as DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime SystemBootUpTime { get; set; }

        [DataMember]
        public TerminalStatus TerminalStatus { get; set; }

        [DataMember]
        public string Version { get; set; }
    }

    /// <summary>
    /// UNKNOWN is 0, so it is also the value of an unset KioskState.
    /// </summary>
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

    [DataContract(Name = "PrinterStatus", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Management.System")]
    public class PrinterStatus
    {
        [DataMember]
        public ReceiptPrinterStatus BackupPrinter { get; set; }

        [DataMember]
        public ReceiptPrinterStatus ReceiptPrinter { get; set; }
    }

    [DataContract(Name = "ReceiptPrinterStatus", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Management.System")]
    public class ReceiptPrinterStatus
    {
        [DataMember]
        public bool CoverOpen { get; set; }

        [DataMember]
        public bool CutterError { get; set; }

        [DataMember]
        public bool FatalError { get; set; }

        /// <summary>
        /// Nullable, unlike the flags: null means the service gave no update time for this printer.
        /// </summary>
        [DataMember]
        public DateTime? LastUpdated { get; set; }

        [DataMember]
        public bool Offline { get; set; }

        [DataMember]
        public bool OverTempError { get; set; }

        [DataMember]
        public bool PaperEmpty { get; set; }
    }

    /// <summary>
    /// Its namespace is the payment terminal's, not Kiosk.Management.System, and must match for the
    /// terminal part to deserialize.
    /// </summary>
    [DataContract(Name = "TerminalStatus", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Nets")]
    public class TerminalStatus
    {
        [DataMember]
        public bool CardInserted { get; set; }

        [DataMember]
        public bool FatalError { get; set; }

        [DataMember]
        public bool Offline { get; set; }

        /// <summary>
        /// UNKNOWN (0) is the default when the service sends no connection state.
        /// </summary>
        [DataMember]
        public ConnectionStatus ServerConnection { get; set; }

        [DataMember]
        public string Vendor { get; set; }
    }

    [DataContract(Name = "ConnectionStatus", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Payment.Nets")]
    public enum ConnectionStatus : int
    {
        [EnumMember]
        UNKNOWN = 0,
        [EnumMember]
        ONLINE = 1,
        [EnumMember]
        OFFLINE = 2,
    }

    [DataContract(Name = "SwitchStatus", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Management.System")]
    public class SwitchStatus
    {
        [DataMember]
        public LockState LockState { get; set; }

        [DataMember]
        public SwitchState SwitchState { get; set; }
    }

    /// <summary>
    /// Has no UNKNOWN member, so the default 0 is UNLOCKED, unlike SwitchState, where 0 is UNKNOWN.
    /// </summary>
    [DataContract(Name = "LockState", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Management.System")]
    public enum LockState : int
    {
        [EnumMember]
        UNLOCKED = 0,
        [EnumMember]
        LOCKED = 1,
    }

    [DataContract(Name = "SwitchState", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Management.System")]
    public enum SwitchState : int
    {
        [EnumMember]
        UNKNOWN = 0,
        [EnumMember]
        CLOSED = 1,
        [EnumMember]
        OPEN = 2,
    }

    [DataContract(Name = "MonitorStatus", Namespace = "http://schemas.datacontract.org/2004/07/Kiosk.Management.System")]
    public class MonitorStatus
    {
        [DataMember]
        public string Msg { get; set; }

        [DataMember]
        public MonitorState State { get; set; }
    }

    /// <summary>
    /// The operations the monitors call. GetLastKnownStatusAsync calls the synchronous operation on
    /// a pool thread: Mono's WCF client does not pair a Task-based operation with the synchronous
    /// one of the same action.
    /// </summary>
    public class KioskStatusWsClient : System.ServiceModel.ClientBase<IKioskStatusWs>
    {
        /// <summary>
        /// The caller supplies the binding and the address; they are not read from configuration.
        /// </summary>
        public KioskStatusWsClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Blocks the calling thread until the service replies.
        /// </summary>
        public ServiceStatus GetLastKnownStatus() => Channel.GetLastKnownStatus();

        /// <summary>
        /// Occupies a pool thread for the whole call and takes no cancellation token; an exception
        /// from the call faults the returned task instead of being thrown here.
        /// </summary>
        public Task<ServiceStatus> GetLastKnownStatusAsync() => Task.Run(() => Channel.GetLastKnownStatus());

        /// <summary>
        /// This call and GetLastKnownTerminalStatus return only the printer or the terminal part,
        /// each in its own call to the service.
        /// </summary>
        public PrinterStatus GetLastKnownPrinterStatus() => Channel.GetLastKnownPrinterStatus();

        public TerminalStatus GetLastKnownTerminalStatus() => Channel.GetLastKnownTerminalStatus();
    }
}

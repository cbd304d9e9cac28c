/*
 * Builds a monitoring event that bundles any number of typed detail records from one source,
 * stamped with the UTC time of construction. Each detail derives from MonitorEventBase, whose
 * constructor stores the runtime type's full name in code. The JsonSubtypes converter on
 * MonitorEventBase reads that code back to choose the concrete class when JSON is deserialized.
 * Detail classes are nested, often inside an empty grouping class such as Printer or Terminal. The
 * grouping name therefore becomes part of the code, so the same short name can appear in two
 * groups without clashing.
 */
using System;
using JsonSubTypes;
using Newtonsoft.Json;
using static JsonSubTypes.JsonSubtypes;

namespace TORMEVEL.Contracts.Monitors
{
    public class MonitorEvent: IMonitorEvent
    {
        public string sourceType { get; set; } // "KioskHost", "RestaurantHost"
        public string sourceId { get; set; } // StoreId

        /// <summary>
        /// Elements are typed as MonitorEventBase; when they are serialized, each element's code
        /// field identifies its concrete class.
        /// </summary>
        public MonitorEventBase[] details { get; set; }

        public DateTimeOffset timestamp { get; set; }

        /// <summary>
        /// The constructor does not set these three, so they stay null, null and 0 until a caller
        /// assigns them.
        /// </summary>
        public string deviceIp { get; set; }
        public string hostName { get; set; }
        public int storeId { get; set; }


        /// <summary>
        /// params lets callers list details directly; called with no detail arguments, details is
        /// an empty array rather than null. The timestamp is read here, so it reflects when the
        /// object was constructed.
        /// </summary>
        public MonitorEvent(string sourceType, string sourceId, params MonitorEventBase[] details)
        {
            this.sourceType = sourceType;
            this.sourceId = sourceId;
            this.details = details;
            this.timestamp = DateTimeOffset.UtcNow;
        }

		/// <summary>
		/// code is the discriminator property. Each string below must equal the nested type's
		/// FullName exactly as the base constructor produces it, with + joining the nesting levels.
		/// Moving or renaming a detail class changes the code it writes, and the matching entry
		/// here must change with it. For example, Terminal.Offline writes
		/// "TORMEVEL.Contracts.Monitors.MonitorEvent+Terminal+Offline", which is distinct from
		/// Printer.Offline's code.
		/// </summary>
		[JsonConverter(typeof(JsonSubtypes), "code")]
		[KnownSubType(typeof(Heartbeat), "TORMEVEL.Contracts.Monitors.MonitorEvent+Heartbeat")]
        [KnownSubType(typeof(HeartbeatIsMissing), "TORMEVEL.Contracts.Monitors.MonitorEvent+HeartbeatIsMissing")]
        [KnownSubType(typeof(Version), "TORMEVEL.Contracts.Monitors.MonitorEvent+Version")]
        [KnownSubType(typeof(SystemBootUpTime), "TORMEVEL.Contracts.Monitors.MonitorEvent+SystemBootUpTime")]

        [KnownSubType(typeof(RenvidexState), "TORMEVEL.Contracts.Monitors.MonitorEvent+RenvidexState")]
        [KnownSubType(typeof(KioskState), "TORMEVEL.Contracts.Monitors.MonitorEvent+KioskState")]

        [KnownSubType(typeof(Printer.PaperEmpty), "TORMEVEL.Contracts.Monitors.MonitorEvent+Printer+PaperEmpty")]
        [KnownSubType(typeof(Printer.CoverOpen), "TORMEVEL.Contracts.Monitors.MonitorEvent+Printer+CoverOpen")]
        [KnownSubType(typeof(Printer.CutterError), "TORMEVEL.Contracts.Monitors.MonitorEvent+Printer+CutterError")]
        [KnownSubType(typeof(Printer.Offline), "TORMEVEL.Contracts.Monitors.MonitorEvent+Printer+Offline")]
        [KnownSubType(typeof(Printer.OverTempError), "TORMEVEL.Contracts.Monitors.MonitorEvent+Printer+OverTempError")]
        [KnownSubType(typeof(Printer.FatalError), "TORMEVEL.Contracts.Monitors.MonitorEvent+Printer+FatalError")]

        [KnownSubType(typeof(Terminal.Offline), "TORMEVEL.Contracts.Monitors.MonitorEvent+Terminal+Offline")]
        [KnownSubType(typeof(Terminal.FatalError), "TORMEVEL.Contracts.Monitors.MonitorEvent+Terminal+FatalError")]
        [KnownSubType(typeof(Terminal.CardInserted), "TORMEVEL.Contracts.Monitors.MonitorEvent+Terminal+CardInserted")]
        [KnownSubType(typeof(Terminal.ServerConnection), "TORMEVEL.Contracts.Monitors.MonitorEvent+Terminal+ServerConnection")]
        [KnownSubType(typeof(Terminal.Vendor), "TORMEVEL.Contracts.Monitors.MonitorEvent+Terminal+Vendor")]

        [KnownSubType(typeof(BoxSwitch.LockState), "TORMEVEL.Contracts.Monitors.MonitorEvent+BoxSwitch+LockState")]
        [KnownSubType(typeof(BoxSwitch.SwitchState), "TORMEVEL.Contracts.Monitors.MonitorEvent+BoxSwitch+SwitchState")]

        [KnownSubType(typeof(TouchDisplay.Msg), "TORMEVEL.Contracts.Monitors.MonitorEvent+TouchDisplay+Msg")]
        [KnownSubType(typeof(TouchDisplay.State), "TORMEVEL.Contracts.Monitors.MonitorEvent+TouchDisplay+State")]

        [KnownSubType(typeof(Storage.DiskNearFull), "TORMEVEL.Contracts.Monitors.MonitorEvent+Storage+DiskNearFull")]
        [KnownSubType(typeof(Storage.DiskFull), "TORMEVEL.Contracts.Monitors.MonitorEvent+Storage+DiskFull")]
        [KnownSubType(typeof(Storage.AvailableSpace), "TORMEVEL.Contracts.Monitors.MonitorEvent+Storage+AvailableSpace")]
        [KnownSubType(typeof(Storage.DiskRootDirectory), "TORMEVEL.Contracts.Monitors.MonitorEvent+Storage+DiskRootDirectory")]

        [KnownSubType(typeof(ShellProcess.IsRunning), "TORMEVEL.Contracts.Monitors.MonitorEvent+ShellProcess+IsRunning")]

        [KnownSubType(typeof(Connection.Status), "TORMEVEL.Contracts.Monitors.MonitorEvent+Connection+Status")]
		public class MonitorEventBase
        {
            // Get-only, so the base constructor sets it once from the runtime type, and a subclass
            // cannot choose a code of its own.
            public string code { get; }

            // Runs for every subclass, including those whose constructors do not call base()
            // explicitly, so code is always filled. Example: Printer.PaperEmpty gets
            // "TORMEVEL.Contracts.Monitors.MonitorEvent+Printer+PaperEmpty".
            public MonitorEventBase()
            {
                this.code = this.GetType().FullName;
            }
        }

        public class Heartbeat : MonitorEventBase
        {
            public DateTimeOffset timestamp { get; }
            public string sourceId { get; }

            /// <summary>
            /// Records its own creation time, separate from the enclosing MonitorEvent's timestamp.
            /// When no sourceId is passed it stores "Not Set", so an omitted source shows up as
            /// text rather than null.
            /// </summary>
            public Heartbeat(string sourceId = "Not Set") : base()
            {
                this.sourceId = sourceId;
                this.timestamp = DateTimeOffset.UtcNow;
            }
        }

        /// <summary>
        /// Printer has no members of its own; it groups the printer detail types so their code
        /// carries +Printer+ and their names can repeat those in Terminal.
        /// </summary>
        public class Printer
        {
            public Printer()
            {

            }

            /// <summary>
            /// Each printer detail carries one flag for the named condition, fixed at construction
            /// because the property is get-only.
            /// </summary>
            public class PaperEmpty : MonitorEventBase
            {
                public bool paperEmpty { get; }

                public PaperEmpty(bool paperEmpty) : base()
                {
                    this.paperEmpty = paperEmpty;
                }
            }

            public class CoverOpen : MonitorEventBase
            {
                public bool coverOpen { get; }

                public CoverOpen(bool coverOpen) : base()
                {
                    this.coverOpen = coverOpen;
                }
            }

            public class CutterError : MonitorEventBase
            {
                public bool cutterError { get; }

                public CutterError(bool cutterError) : base()
                {
                    this.cutterError = cutterError;
                }
            }

            public class Offline : MonitorEventBase
            {
                public bool offline { get; }

                public Offline(bool offline) : base()
                {
                    this.offline = offline;
                }
            }

            public class OverTempError : MonitorEventBase
            {
                public bool overTempError { get; }

                public OverTempError(bool overTempError) : base()
                {
                    this.overTempError = overTempError;
                }
            }

            public class FatalError : MonitorEventBase
            {
                public bool fatalError { get; }

                public FatalError(bool fatalError) : base()
                {
                    this.fatalError = fatalError;
                }
            }
        }

        /// <summary>
        /// Terminal groups three boolean flags plus ServerConnection and Vendor, which carry
        /// free-form strings rather than flags.
        /// </summary>
        public class Terminal
        {
            public Terminal()
            {

            }

            /// <summary>
            /// Shares the short name Offline with Printer.Offline, and FatalError repeats in the
            /// same way; code that refers to both must qualify them as Terminal.Offline or
            /// Printer.Offline.
            /// </summary>
            public class Offline : MonitorEventBase
            {
                public bool offline { get; }

                public Offline(bool offline) : base()
                {
                    this.offline = offline;
                }
            }

            public class FatalError : MonitorEventBase
            {
                public bool fatalError { get; }

                public FatalError(bool fatalError) : base()
                {
                    this.fatalError = fatalError;
                }
            }

            public class CardInserted : MonitorEventBase
            {
                public bool cardInserted { get; }

                public CardInserted(bool cardInserted) : base()
                {
                    this.cardInserted = cardInserted;
                }
            }

            public class ServerConnection : MonitorEventBase
            {
                public string serverConnection { get; }

                public ServerConnection(string serverConnection) : base()
                {
                    this.serverConnection = serverConnection;
                }
            }

            public class Vendor : MonitorEventBase
            {
                public string vendor { get; }

                public Vendor(string vendor) : base()
                {
                    this.vendor = vendor;
                }
            }
        }

        /// <summary>
        /// BoxSwitch groups two string-valued states; any string is accepted, and no fixed set of
        /// values is enforced here.
        /// </summary>
        public class BoxSwitch
        {
            public BoxSwitch()
            {

            }

            public class LockState : MonitorEventBase
            {
                public string lockState { get; }

                public LockState(string lockState) : base()
                {
                    this.lockState = lockState;
                }
            }

            public class SwitchState : MonitorEventBase
            {
                public string switchState { get; }

                public SwitchState(string switchState) : base()
                {
                    this.switchState = switchState;
                }
            }
        }

        /// <summary>
        /// TouchDisplay groups a free-text message and a state string, both stored exactly as
        /// passed.
        /// </summary>
        public class TouchDisplay
        {
            public TouchDisplay()
            {

            }

            public class Msg : MonitorEventBase
            {
                public string msg { get; }

                public Msg(string msg) : base()
                {
                    this.msg = msg;
                }
            }

            public class State : MonitorEventBase
            {
                public string state { get; }

                public State(string state) : base()
                {
                    this.state = state;
                }
            }
        }


        /// <summary>
        /// monitorHeartbeatIsMissing is a public field, not a property, and Newtonsoft.Json
        /// serializes public fields by default, so it appears in the JSON alongside the properties.
        /// </summary>
        public class HeartbeatIsMissing : MonitorEventBase
        {
            public DateTimeOffset timestamp { get; }
            public string sourceId { get; }
            public bool monitorHeartbeatIsMissing;

            /// <summary>
            /// The constructor always sets the flag to true and takes the timestamp from the clock;
            /// sourceId falls back to "Not Set" as in Heartbeat.
            /// </summary>
            public HeartbeatIsMissing(string sourceId = "Not Set") : base()
            {
                this.timestamp = DateTimeOffset.UtcNow;
                this.monitorHeartbeatIsMissing = true;
                this.sourceId = sourceId;
            }
        }

        /// <summary>
        /// Storage groups two threshold flags, the available space as a long, and a root directory
        /// path string.
        /// </summary>
        public class Storage
        {
            public Storage()
            {

            }

            public class DiskNearFull : MonitorEventBase
            {
                public bool diskNearFull { get; }

                /// <summary>
                /// DiskNearFull and DiskFull are separate flags, and nothing here ties one to the
                /// other.
                /// </summary>
                public DiskNearFull(bool diskNearFull)
                {
                    this.diskNearFull = diskNearFull;
                }
            }

            public class DiskFull : MonitorEventBase
            {
                public bool diskFull { get; }

                public DiskFull(bool diskFull)
                {
                    this.diskFull = diskFull;
                }
            }

            public class AvailableSpace : MonitorEventBase
            {
                /// <summary>
                /// A long holds values beyond int's limit of about 2.1 billion, so large space
                /// figures do not overflow.
                /// </summary>
                public long currentAvailableSpace { get; }

                public AvailableSpace(long currentAvailableSpace)
                {
                    this.currentAvailableSpace = currentAvailableSpace;
                }
            }

            public class DiskRootDirectory : MonitorEventBase
            {
                public string currentDiskRootDirectory { get; }

                public DiskRootDirectory(string currentDiskRootDirectory)
                {
                    this.currentDiskRootDirectory = currentDiskRootDirectory;
                }
            }
        }

        /// <summary>
        /// ShellProcess groups process details. Of these, only IsRunning has an entry in the
        /// KnownSubType list on MonitorEventBase. CreationTime and the object-valued CPU and memory
        /// details have no entry there, so no code string is mapped to them.
        /// </summary>
        public class ShellProcess
        {
            public ShellProcess()
            {

            }

            public class IsRunning : MonitorEventBase
            {
                public bool isRunning { get; }

                public IsRunning(bool isRunning)
                {
                    this.isRunning = isRunning;
                }
            }

            public class CreationTime : MonitorEventBase
            {
                public DateTimeOffset creationTime { get; }

                /// <summary>
                /// The time comes from the caller as a DateTimeOffset, so the caller's offset is
                /// kept.
                /// </summary>
                public CreationTime(DateTimeOffset creationTime)
                {
                    this.creationTime = creationTime;
                }
            }

            public class CPUUsage : MonitorEventBase
            {
                /// <summary>
                /// Typed as object, so any value can be passed; the serializer writes whatever
                /// runtime shape it has, and nothing here checks or converts it.
                /// </summary>
                public object itsCPUUsage { get; }

                public CPUUsage(object myCPUUsage)
                {
                    this.itsCPUUsage = myCPUUsage;
                }
            }

            public class HeapStatistics : MonitorEventBase
            {
                public object heapStatistics { get; }

                public HeapStatistics(object heapStatistics)
                {
                    this.heapStatistics = heapStatistics;
                }
            }

            public class BlinkMemoryInfo : MonitorEventBase
            {
                public object blinkMemoryInfo { get; }

                public BlinkMemoryInfo(object blinkMemoryInfo)
                {
                    this.blinkMemoryInfo = blinkMemoryInfo;
                }
            }

            public class ProcessMemoryInfo : MonitorEventBase
            {
                public object processMemoryInfo { get; }

                public ProcessMemoryInfo(object processMemoryInfo)
                {
                    this.processMemoryInfo = processMemoryInfo;
                }
            }

            public class SystemMemoryInfo : MonitorEventBase
            {
                public object systemMemoryInfo { get; }

                public SystemMemoryInfo(object systemMemoryInfo)
                {
                    this.systemMemoryInfo = systemMemoryInfo;
                }
            }
        }

        /// <summary>
        /// Connection groups a single Status detail, whose string is stored as given with no fixed
        /// set of values.
        /// </summary>
        public class Connection
        {
            public Connection()
            {

            }

            public class Status : MonitorEventBase
            {
                public string status { get; }

                public Status(string status)
                {
                    this.status = status;
                }
            }
        }

        /// <summary>
        /// Inside MonitorEvent the name Version refers to this nested class, hiding System.Version,
        /// which is why typeof(Version) in the KnownSubType list maps to it.
        /// </summary>
        public class Version : MonitorEventBase
        {
            public string version { get; }

            public Version(string version)
            {
                this.version = version;
            }
        }

        /// <summary>
        /// KioskState, SystemBootUpTime and RenvidexState sit directly under MonitorEvent, so their
        /// codes have no grouping segment, as in
        /// "TORMEVEL.Contracts.Monitors.MonitorEvent+KioskState".
        /// </summary>
        public class KioskState : MonitorEventBase
        {
            public string kioskState { get; }

            public KioskState(string kioskState)
            {
                this.kioskState = kioskState;
            }
        }

        public class SystemBootUpTime : MonitorEventBase
        {
            public DateTimeOffset systemBootUpTime { get; }

            /// <summary>
            /// Unlike Heartbeat, the time here is supplied by the caller rather than read from the
            /// clock.
            /// </summary>
            public SystemBootUpTime(DateTimeOffset systemBootUpTime)
            {
                this.systemBootUpTime = systemBootUpTime;
            }
        }

        public class RenvidexState : MonitorEventBase
        {
            public string renvidexState { get; }

            public RenvidexState(string renvidexState)
            {
                this.renvidexState = renvidexState;
            }
        }
    }
}

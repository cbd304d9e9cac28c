/*
 * Combines a set of child monitors into one monitor. Start starts each child, merges their event
 * streams and keeps a table of modules keyed by event source type. A loop checks each child's last
 * heartbeat against that child's interval and regularly emits the table as one "Kiosk" module
 * event. Child events pass through a handler that, under one shared lock, records heartbeats per
 * child and turns every other event into named statuses with a warning level; heartbeats are then
 * filtered out of the exposed Events stream. Pause, Resume and Stop steer the loop through static
 * flags, so they reach every instance in the process, and the loop and handler run only once
 * Events is subscribed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using TORMEVEL.Contracts.Monitors;
using static TORMEVEL.Contracts.Monitors.MonitorEvent;
using TORMEVEL.Monitor;
using log4net;

namespace TORMEVEL.Monitors
{
    public class DeviceMonitor : IMonitor
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DeviceMonitor));

        /// <summary>
        /// Set by Pause and cleared by Resume; while true, the check loop keeps delaying instead of
        /// emitting. Because it is static, all DeviceMonitor instances share it.
        /// </summary>
        private static bool _locked;

        /// <summary>
        /// True while the check loop body is running. Stop polls it to wait for the loop to end; it
        /// is static and shared across instances like the other flags.
        /// </summary>
        private static bool _isRunning = false;
        // Should really be in RenvidexMonitor, but we need it to stop the monitors
        private static bool _isRequestingStop = false;

        private class monitorHeartbeat
        {
            public monitorHeartbeat()
            {
            }

            public string name { get; set; }
            public DateTime lastHeartbeat { get; set; }
        }

        /// <summary>
        /// Last heartbeat detail per child monitor name. Start seeds it, and each incoming
        /// heartbeat overwrites the entry; the check loop reads a copy under _stateLock.
        /// </summary>
        private Dictionary<string, MonitorEventBase> childHeartbeats = new Dictionary<string, MonitorEventBase>();
        /// <summary>
        /// Each child's configured Interval, by child name, used as the base of the staleness
        /// threshold in the check loop.
        /// </summary>
        private Dictionary<string, long> childHeartbeatsIntervals = new Dictionary<string, long>();
        /// <summary>
        /// Guards childHeartbeats and currentStatusList, which the child event handler writes and
        /// the check loop reads; the handler is synchronized on this same object.
        /// </summary>
        private readonly object _stateLock = new object();

        /// <summary>
        /// Pause between passes of the check loop, in milliseconds.
        /// </summary>
        public long Interval { get; }

        public List<IMonitor> Monitors { get; }
        public string Name { get; }
        public IObservable<IMonitorEvent> Events { get; private set; }
        private TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);
        /// <summary>
        /// Holds one Module per event source type. Every non-heartbeat event from that source
        /// replaces its entry, and the check loop emits a snapshot of the list.
        /// </summary>
        private List<ModuleMonitorEvent.Module> currentStatusList;


        /// <summary>
        /// Only stores the settings; the children are not started until Start runs.
        /// </summary>
        public DeviceMonitor(long interval, string name, List<IMonitor> childMonitors)
        {
            Interval = interval;
            Monitors = childMonitors;
            Name = name;
        }

        /// <summary>
        /// With disposing true, each child monitor is disposed, so this instance owns the lifetime
        /// of its children.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Monitors.ForEach(l => l.Dispose());
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            Log.Debug("DeviceMonitor disposed.");
        }

        /// <summary>
        /// Pauses the children first and then sets the shared flag that holds the check loop in its
        /// delay; the returned task is already complete.
        /// </summary>
        public Task Pause()
        {
            Monitors.ForEach(l => l.Pause());
            _locked = true;
            Log.Info("DeviceMonitor paused.");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Clears the shared pause flag so the check loop can emit again after its current delay,
        /// then resumes each child.
        /// </summary>
        public Task Resume()
        {
            _locked = false;
            Monitors.ForEach(l => l.Resume());
            Log.Info("DeviceMonitor resumed.");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Blocks the calling thread, polling every 2 s until the check loop has left its current
        /// delay and ended. If Events was never subscribed, _isRunning is still false and the wait
        /// ends at once. The returned task is already complete when the caller gets it.
        /// </summary>
        public Task Stop()
        {
            Log.Info("DeviceMonitor stopping...");
            Monitors.ForEach(l => l.Stop());
            _isRequestingStop = true;
            while (_isRunning)
            {
                Thread.Sleep(TimeSpan.FromSeconds(2));
            }
            Log.Info("DeviceMonitor stopped.");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Builds the pipeline only on the first call, when Events is still null, and then returns
        /// true; later calls return false. Stop does not reset Events, so a stopped instance is not
        /// rebuilt by calling Start again.
        /// </summary>
        public Task Start()
        {
            if (Events == null)
            {
                Log.Info("DeviceMonitor started.");
                currentStatusList = new List<ModuleMonitorEvent.Module>();
                // Children are started eagerly here, even though the check loop and the event
                // handler wait for a subscriber to Events.
                foreach (var monitor in Monitors)
                {
                    monitor.Start();
                    // Seeding gives every child an entry from the start, so the count check in the
                    // loop matches as soon as it begins. Staleness is then judged from the seed
                    // until a real heartbeat replaces it.
                    childHeartbeats[monitor.Name] = new Heartbeat(monitor.Name);
                    childHeartbeatsIntervals[monitor.Name] = monitor.Interval;
                }

                // One stream of all child events; the handler below turns it into status-table
                // updates.
                IObservable<IMonitorEvent> alleventsObservable = 
                    Observable.Merge(Monitors.Select(l => l.Events));

                // Cleared here so that a stop request left in the shared static flag does not end
                // the new loop at once.
                _isRequestingStop = false;
                /* Periodically check if all monitors have checked in with a heartbeat */
                var monitorCheckObservable = Observable.Create<IMonitorEvent>(async observer =>
                {
                    // Each subscription to Events runs its own copy of this loop, because
                    // Observable.Create calls this body once per subscriber.
                    _isRunning = true;
                    while (!_isRequestingStop)
                    {
                        List<MonitorEventBase> heartbeats;
                        lock (_stateLock)
                        {
                            heartbeats = childHeartbeats.Values.ToList();
                        }
                        // Start adds one entry per child name, so the count falls short only if
                        // two children share a name; in that case every pass logs that not all
                        // monitors checked in.
                        var heartbeatsAllArrived = heartbeats.Count() == Monitors.Count;

                        if (heartbeatsAllArrived)
                        {
                            foreach (Heartbeat heartbeat in heartbeats)
                            {
                                var delta = DateTimeOffset.UtcNow.Subtract(heartbeat.timestamp);

                                // A heartbeat is stale when its age exceeds the child's interval
                                // plus 10000 ms; with an interval of 30000 ms, an age of 40001 ms
                                // fails. The heartbeat's sourceId must be one of the child names,
                                // or the interval lookup throws.
                                if (delta.TotalMilliseconds > childHeartbeatsIntervals[heartbeat.sourceId] + 10000)
                                {
                                    Log.Error($"Answer was too slow for {heartbeat.sourceId}. It took {delta.TotalMilliseconds} ms. {heartbeat.sourceId} has a configured interval of {childHeartbeatsIntervals[heartbeat.sourceId]} ms.");
                                    heartbeatsAllArrived = false;
                                    // Only the first stale heartbeat is removed, and break then
                                    // leaves the loop, so it is safe to change the list here. Any
                                    // later stale ones still count as arrived in the log below.
                                    heartbeats.Remove(heartbeat);
                                    break;
                                }
                            }
                        }

                        var arrived = heartbeats.Cast<Heartbeat>().Select(x => x.sourceId);

                        if (!heartbeatsAllArrived)
                        {
                            // Children with no entry left in the list are reported as missing,
                            // next to those that are present.
                            var notarrived = Monitors.Where(x => !arrived.Contains(x.Name)).Select(x => x.Name);
                            Log.Error("All monitors did not check in! Monitors that did not get an answer:" + String.Join(", ", notarrived) + ". Monitors that got an answer: " + String.Join(", ", arrived));
                        }
                        ModuleMonitorEvent.Module[] statusSnapshot;
                        lock (_stateLock)
                        {
                            // The list is copied under the lock so that the handler can keep
                            // replacing modules while the event is built.
                            statusSnapshot = currentStatusList.ToArray();
                        }
                        if (statusSnapshot.Length > 0)
                        {
                            // The whole table goes out as one module event from source "Kiosk",
                            // with this monitor's Name as the second argument.
                            observer.OnNext(new ModuleMonitorEvent("Kiosk", Name, statusSnapshot)); //neu kiosk event
                        }
                        else
                        {
                            Log.Debug("No reported modules yet. Aborting sending Kiosk event.");
                        }
                        // The delay runs at least once per pass. While paused, the loop keeps
                        // sleeping in Interval steps, so no kiosk event is emitted until Resume
                        // clears the flag or Stop ends the loop.
                        do
                        {
                            Log.Debug($"Delaying DeviceMonitor for {Interval}ms");
                            await Task.Delay(TimeSpan.FromMilliseconds(Interval));
                        } while (_locked && !_isRequestingStop);
                    }

                    // Reached only after Stop sets the request flag and the delay loop ends;
                    // clearing this lets a blocked Stop return.
                    _isRunning = false;
                });

                // Synchronize on _stateLock serializes the handler with the check loop's
                // snapshots. Retry resubscribes to the merged child events after an error, so an
                // exception here does not end the stream.
                IObservable<IMonitorEvent> allmonitors = alleventsObservable
                    .Synchronize(_stateLock)
                    .Do(e => 
                    {
                        // The handler relies on each event being a MonitorEvent, since it reads
                        // details and timestamp from it.
                        var ev = (MonitorEvent)e;
                        if (IsHeartbeat(e))
                        {
                            Log.Debug($"DeviceMonitor received heartbeat from {e.sourceId}.");
                            // Stores the first detail as this child's latest heartbeat, which
                            // resets its staleness clock in the check loop.
                            childHeartbeats[e.sourceId] = ev.details.FirstOrDefault();
                            var arrived = childHeartbeats.Values.ToList().Cast<Heartbeat>().Select(x => x.sourceId);
                            
                            // Only the first module whose sourceId equals the event's source type
                            // gets its missing flag updated; return then exits the handler.
                            foreach(ModuleMonitorEvent.Module module in currentStatusList)
                            {
                                if (module.sourceId == e.sourceType)
                                {
                                    module.heartbeatIsMissing = (!arrived.Contains(e.sourceId)).ToString();
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // Starts as "False"; it is replaced by the flag of the module being
                            // replaced, if one exists, so heartbeat state survives status updates.
                            var heartbeatIsMissing = false.ToString();
                            List<ModuleMonitorEvent.Module> submodules = new List<ModuleMonitorEvent.Module>();

                            // The old module for this source type is taken out, and a rebuilt one
                            // is appended below, so the most recently updated source ends up last.
                            // Breaking right after Remove avoids changing the list while still
                            // looping over it.
                            foreach (ModuleMonitorEvent.Module module in currentStatusList)
                            {
                                if (module.sourceId == e.sourceType)
                                {
                                    heartbeatIsMissing = module.heartbeatIsMissing;
                                    // Keeps the old module's submodules so the printer branch can
                                    // update one printer without dropping the others.
                                    submodules = module.submodules?.ToList();
                                    currentStatusList.Remove(module);
                                    break;
                                }
                            }

                            List<ModuleMonitorEvent.Module.status> statuses = new List<ModuleMonitorEvent.Module.status>();
                            foreach (var detail in ev.details)
                            {
                                if (!(detail is Heartbeat || detail is HeartbeatIsMissing))
                                {
                                    // The status name defaults to the detail's type name; the
                                    // helper calls below replace it only where they are given a
                                    // new name.
                                    var statusName = detail.GetType().Name;
                                    var statusValue = "";
                                    var warningLevel = WarningLevel.ok;

                                    // Paper state is handled here rather than through the helper,
                                    // so that an empty paper roll is reported as error under a
                                    // fixed "PaperStatus" name.
                                    if (detail as Printer.PaperEmpty != null && ((Printer.PaperEmpty)detail).paperEmpty == true)
                                    {
                                        statusName = "PaperStatus";
                                        statusValue = "Empty";
                                        warningLevel = WarningLevel.error;
                                    }

                                    if (detail as Printer.PaperEmpty != null && ((Printer.PaperEmpty)detail).paperEmpty == false)
                                    {
                                        statusName = "PaperStatus";
                                        statusValue = "HasPaper";
                                    }

                                    // Each helper call acts only when the detail's runtime type
                                    // matches its type argument and otherwise writes the values
                                    // back unchanged. The chain therefore works as a dispatch on
                                    // type, and only the matching call and the overrides placed
                                    // after it take effect.
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Printer.CoverOpen), nameof(Printer.CoverOpen.coverOpen), ref statusValue, ref warningLevel, ref statusName, "IsCoverOpen");
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Printer.CutterError), nameof(Printer.CutterError.cutterError), ref statusValue, ref warningLevel, ref statusName, "IsCutterError");
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Printer.FatalError), nameof(Printer.FatalError.fatalError), ref statusValue, ref warningLevel, ref statusName, "HasFatalError");
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Printer.Offline), nameof(Printer.Offline.offline), ref statusValue, ref warningLevel, ref statusName, "IsOffline");
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Printer.OverTempError), nameof(Printer.OverTempError.overTempError), ref statusValue, ref warningLevel, ref statusName, "HasOverTempError");

                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Terminal.CardInserted), nameof(Terminal.CardInserted.cardInserted), ref statusValue, ref warningLevel, ref statusName, "IsCardInserted");
                                    // An inserted card is normal use, so the error level the
                                    // helper gives a true flag is overridden.
                                    if (detail is Terminal.CardInserted)
                                        warningLevel = WarningLevel.ok;
                                    // Terminal fatal errors reuse the name "HasFatalError", so
                                    // they are told apart from printer ones only by the module
                                    // that holds them.
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Terminal.FatalError), nameof(Terminal.FatalError.fatalError), ref statusValue, ref warningLevel, ref statusName, "HasFatalError");
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Terminal.Offline), nameof(Terminal.Offline.offline), ref statusValue, ref warningLevel, ref statusName, "IsOffline");
                                    // No new name is given, so this status keeps the type name
                                    // "ServerConnection", and its string value is stored as it is.
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Terminal.ServerConnection), nameof(Terminal.ServerConnection.serverConnection), ref statusValue, ref warningLevel, ref statusName);
                                    // The string checks come after their helper call, because the
                                    // helper resets the level to ok for a matching type.
                                    if (detail as Terminal.ServerConnection != null && ((Terminal.ServerConnection)detail).serverConnection.Equals("UNKNOWN"))
                                        warningLevel = WarningLevel.warning;
                                    if (detail as Terminal.ServerConnection != null && ((Terminal.ServerConnection)detail).serverConnection.Equals("OFFLINE"))
                                        warningLevel = WarningLevel.error;
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Terminal.Vendor), nameof(Terminal.Vendor.vendor), ref statusValue, ref warningLevel, ref statusName);

                                    // The lock state string becomes the value; "LOCKED" is then
                                    // raised to error.
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(BoxSwitch.LockState), nameof(BoxSwitch.LockState.lockState), ref statusValue, ref warningLevel, ref statusName);
                                    if (detail as BoxSwitch.LockState != null && ((BoxSwitch.LockState)detail).lockState.Equals("LOCKED"))
                                        warningLevel = WarningLevel.error;
                                    
                                    // The switch state string becomes the value; "OPEN" is raised
                                    // to error and "UNKNOWN" to warning.
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(BoxSwitch.SwitchState), nameof(BoxSwitch.SwitchState.switchState), ref statusValue, ref warningLevel, ref statusName);
                                    if (detail as BoxSwitch.SwitchState != null && ((BoxSwitch.SwitchState)detail).switchState.Equals("OPEN"))
                                        warningLevel = WarningLevel.error;
                                    if (detail as BoxSwitch.SwitchState != null && ((BoxSwitch.SwitchState)detail).switchState.Equals("UNKNOWN"))
                                        warningLevel = WarningLevel.warning;

                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(TouchDisplay.Msg), nameof(TouchDisplay.Msg.msg), ref statusValue, ref warningLevel, ref statusName);
                                    // The level is error for any display message except this
                                    // exact text.
                                    if (detail as TouchDisplay.Msg != null && !((TouchDisplay.Msg)detail).msg.Equals("Monitor not detected"))
                                        warningLevel = WarningLevel.error;
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(TouchDisplay.State), nameof(TouchDisplay.State.state), ref statusValue, ref warningLevel, ref statusName);
                                    if (detail as TouchDisplay.State != null && ((TouchDisplay.State)detail).state.Equals("UNKNOWN"))
                                        warningLevel = WarningLevel.warning;
                                    if (detail as TouchDisplay.State != null && ((TouchDisplay.State)detail).state.Equals("ERROR"))
                                        warningLevel = WarningLevel.error;

                                    // Space and root directory values are only reported, at level
                                    // ok, because they are not booleans.
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Storage.AvailableSpace), nameof(Storage.AvailableSpace.currentAvailableSpace), ref statusValue, ref warningLevel, ref statusName);
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Storage.DiskFull), nameof(Storage.DiskFull.diskFull), ref statusValue, ref warningLevel, ref statusName, "IsDiskFull");
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Storage.DiskNearFull), nameof(Storage.DiskNearFull.diskNearFull), ref statusValue, ref warningLevel, ref statusName, "IsDiskNearFull");
                                    // For example, diskNearFull true gives "IsDiskNearFull" with
                                    // value "True"; the helper sets error, and this line lowers it
                                    // to warning.
                                    if (detail as Storage.DiskNearFull != null && ((Storage.DiskNearFull)detail).diskNearFull) warningLevel = WarningLevel.warning;

                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Storage.DiskRootDirectory), nameof(Storage.DiskRootDirectory.currentDiskRootDirectory), ref statusValue, ref warningLevel, ref statusName);

                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(ShellProcess.IsRunning), nameof(ShellProcess.IsRunning.isRunning), ref statusValue, ref warningLevel, ref statusName);
                                    // The two checks invert the helper's result: a running process
                                    // (true, which the helper makes an error) becomes ok, and a
                                    // stopped one becomes error.
                                    if (detail as ShellProcess.IsRunning != null && ((ShellProcess.IsRunning)detail).isRunning) warningLevel = WarningLevel.ok;
                                    if (detail as ShellProcess.IsRunning != null && !((ShellProcess.IsRunning)detail).isRunning) warningLevel = WarningLevel.error;

                                    // These process and memory details are only reported, keeping
                                    // their type names and level ok unless the value is a boolean
                                    // true.
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(ShellProcess.BlinkMemoryInfo), nameof(ShellProcess.BlinkMemoryInfo.blinkMemoryInfo), ref statusValue, ref warningLevel, ref statusName);
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(ShellProcess.CPUUsage), nameof(ShellProcess.CPUUsage.itsCPUUsage), ref statusValue, ref warningLevel, ref statusName);
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(ShellProcess.CreationTime), nameof(ShellProcess.CreationTime.creationTime), ref statusValue, ref warningLevel, ref statusName);
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(ShellProcess.HeapStatistics), nameof(ShellProcess.HeapStatistics.heapStatistics), ref statusValue, ref warningLevel, ref statusName);
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(ShellProcess.ProcessMemoryInfo), nameof(ShellProcess.ProcessMemoryInfo.processMemoryInfo), ref statusValue, ref warningLevel, ref statusName);
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(ShellProcess.SystemMemoryInfo), nameof(ShellProcess.SystemMemoryInfo.systemMemoryInfo), ref statusValue, ref warningLevel, ref statusName);

                                    // The connection status string is stored; "Connecting" becomes
                                    // a warning and "Disconnected" an error.
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Connection.Status), nameof(Connection.Status.status), ref statusValue, ref warningLevel, ref statusName);
                                    if (detail as Connection.Status != null && ((Connection.Status)detail).status.Equals("Connecting"))
                                        warningLevel = WarningLevel.warning;
                                    if (detail as Connection.Status != null && ((Connection.Status)detail).status.Equals("Disconnected"))
                                        warningLevel = WarningLevel.error;

                                    // Any state other than "Stopped" stays at ok.
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(RenvidexState), nameof(RenvidexState.renvidexState), ref statusValue, ref warningLevel, ref statusName);
                                    if (detail as RenvidexState != null && ((RenvidexState)detail).renvidexState.Equals("Stopped"))
                                        warningLevel = WarningLevel.error;

                                    // The version value is only reported; the kiosk state then
                                    // gets warning for "UNKNOWN" and error for "CLOSED".
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(Contracts.Monitors.MonitorEvent.Version), nameof(Contracts.Monitors.MonitorEvent.Version.version), ref statusValue, ref warningLevel, ref statusName);
                                    setStatusValueAndWarningLevelFromBoolean(detail, typeof(KioskState), nameof(KioskState.kioskState), ref statusValue, ref warningLevel, ref statusName);
                                    if (detail as KioskState != null && ((KioskState)detail).kioskState.Equals("UNKNOWN"))
                                        warningLevel = WarningLevel.warning;
                                    if (detail as KioskState != null && ((KioskState)detail).kioskState.Equals("CLOSED"))
                                        warningLevel = WarningLevel.error;

                                    // A detail that matched no case, or whose property was null,
                                    // leaves the value empty and is dropped here.
                                    if (statusValue != "")
                                        statuses.Add(new ModuleMonitorEvent.Module.status()
                                        {
                                            statusName = statusName,
                                            statusValue = statusValue,
                                            warningLevel = warningLevel
                                        });
                                }
                            }

                            // Printer sources are stored as a parent module per source type with
                            // no statuses of its own. Each printer, told apart by its sourceId,
                            // becomes a submodule that holds the statuses. Because the match is a
                            // substring test, any source type containing that name takes this
                            // branch; the mapping below leaves such types unchanged unless they
                            // match exactly.
                            if (e.sourceType == "RenvidexPrinterMonitor" || e.sourceType.Contains("WindowsPrintSpoolerMonitor"))
                            {
                                //Check if a printer subsystem is already defined and remove it if so. Grab its ismissing status in order to update it.
                                string printerHeartbeatIsMissing = false.ToString();
                                // Replaces this printer's earlier submodule while keeping its
                                // missing flag; breaking right after Remove keeps the list from
                                // changing during the loop. Other printers under the same parent
                                // are left as they are.
                                foreach (ModuleMonitorEvent.Module submodule in submodules)
                                {
                                    if (submodule.sourceId == e.sourceId)
                                    {
                                        printerHeartbeatIsMissing = submodule.heartbeatIsMissing.ToString();
                                        submodules.Remove(submodule);
                                        break;
                                    }
                                }

                                //Add printer subsystem with status or update the status if it is already defined.
                                submodules.Add(new ModuleMonitorEvent.Module()
                                {
                                    sourceId = e.sourceId,
                                    sourceType = mapMonitorEventSourceTypeToModuleSourceType(e.sourceId),
                                    heartbeatIsMissing = printerHeartbeatIsMissing.ToString(),
                                    statuses = statuses.ToArray(),
                                    timestamp = ev.timestamp
                                });


                                //RenvidexPrinterMonitor is actually a renvidex subsystem and is not exported as such.
                                currentStatusList.Add(new ModuleMonitorEvent.Module()
                                {
                                    sourceId = e.sourceType,
                                    sourceType = mapMonitorEventSourceTypeToModuleSourceType(e.sourceType),
                                    timestamp = ev.timestamp,
                                    heartbeatIsMissing = heartbeatIsMissing.ToString(),
                                    submodules = submodules.ToArray()
                                });
                            }
                            else 
                            {
                                // Every other source becomes one flat module whose statuses come
                                // from this event.
                                currentStatusList.Add(new ModuleMonitorEvent.Module()
                                {
                                    sourceId = e.sourceType,
                                    sourceType = mapMonitorEventSourceTypeToModuleSourceType(e.sourceType),
                                    timestamp = ev.timestamp,
                                    statuses = statuses.ToArray(),
                                    heartbeatIsMissing = heartbeatIsMissing.ToString()
                                });
                            }
                        }
                    })
                    .Retry();

                // Here we merge the heartbeat observer with the other events
                Events = Observable.Merge(monitorCheckObservable, allmonitors.Where(e => !IsHeartbeat(e)));
                // Events now carries the loop's kiosk events plus every child event that is not a
                // heartbeat; heartbeats are used only inside this class.
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }

        /// <summary>
        /// Maps a monitor source name to a module category; for example "AdyenTerminalMonitor"
        /// gives "PaymentTerminal". Names not listed pass through unchanged.
        /// </summary>
        private string mapMonitorEventSourceTypeToModuleSourceType(string sourceType)
        {
            switch (sourceType)
            {
                case "RenvidexPrinterMonitor":
                case "WindowsPrintSpoolerMonitor":
                    return "Printer";
                case "KioskPrinter":
                    return "KioskPrinter";
                case "RestaurantPrinter":
                    return "RestaurantPrinter";
                case "RenvidexBoxMonitor":
                case "BoxSwitchMonitor":
                    return "IntrusionDetection";
                case "RenvidexTouchDisplayMonitor":
                    return "TouchDisplay";
                case "RenvidexTerminalMonitor":
                case "AdyenTerminalMonitor":
                case "PlanetTerminalMonitor":
                case "WestPayTerminalMonitor":
                case "NetsTerminalMonitor":
                    return "PaymentTerminal";
                case "RenvidexMonitor":
                    return "RENVIDEX";
                case "StorageMonitor":
                    return "Storage";
                case "ShellProcessMonitor":
                    return "ShellProcess";
                default:
                    return sourceType;
            }
        }

        /// <summary>
        /// Writes a detail's property into the status if the detail's type matches detailType. The
        /// value becomes the property's string form (empty for null), and the level becomes ok, or
        /// error for a boolean true. newStatusName replaces the status name only on a match. For
        /// any other type, all three ref values stay as they were.
        /// </summary>
        private void setStatusValueAndWarningLevelFromBoolean(MonitorEventBase detail, Type detailType, string propertyName, ref string statusValue, ref WarningLevel warningLevel, ref string statusName, string newStatusName = null)
        {
            var newStatusValue = statusValue;
            var newWarningLevel = warningLevel;
            // Comparing full type names means a subclass of detailType does not match.
            if (detail.GetType().ToString().Equals(detailType.ToString()))
            {
                newStatusValue = "";
                newWarningLevel = WarningLevel.ok;
                // propertyName must name a public property of the detail's type, because GetValue
                // is called on the result of GetProperty directly.
                dynamic propertyValue = detail.GetType().GetProperty(propertyName).GetValue(detail, null);
                if (propertyValue != null)
                    newStatusValue = propertyValue.ToString();
                // Only a boolean true raises the level to error. Non-boolean values leave it at
                // ok, for callers to adjust afterwards.
                if (propertyValue is bool && propertyValue == true)
                    newWarningLevel = WarningLevel.error;
                if (newStatusName != null) statusName = newStatusName;
            }
            // When the type did not match, these write back the unchanged inputs, so calling the
            // helper for an unrelated type has no effect.
            statusValue = newStatusValue;
            warningLevel = newWarningLevel;
        }

        /// <summary>
        /// An event counts as a heartbeat when any of its details has a code containing "Heartbeat"
        /// anywhere in it. Events that are not MonitorEvent never count.
        /// </summary>
        private bool IsHeartbeat(IMonitorEvent evt)
        {
            if (evt is MonitorEvent)
            {
                MonitorEvent e = (MonitorEvent)evt;
                return e.details.Any(j => { return j.code.Contains("Heartbeat"); });
            }

            return false;
        }

        public void SetRequestUpdateFunc(Action requestUpdate)
        {
        }

        /// <summary>
        /// Resets the children one after another, awaiting each before starting the next, and logs
        /// once all are done.
        /// </summary>
        public async Task Reset()
        {
            foreach (var m in Monitors)
                await m.Reset().ConfigureAwait(true);
            Log.Debug($"{GetType().Name} reset.");
        }
    }
}

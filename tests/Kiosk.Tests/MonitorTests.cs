/*
 * Tests the kiosk's health monitors: each is an IMonitor whose events arrive through an
 * observable, driven by Start, Pause, Resume and Stop. Monitors are either created by reflection
 * from a class name with the arguments interval, name, connector and GUI, or constructed directly.
 * Collect starts a monitor and feeds its events into a BlockingCollection, and Next takes from
 * that collection until an event of the wanted type matches, dropping the rest. ScriptedMonitor
 * lets a test push child events into DeviceMonitor, which forwards status events and reports
 * modules each interval. Other tests use real resources: a compiled host process, a copied
 * executable, a local IoT hub server, a temporary queue directory and a serial device.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Threading;
using Microsoft.CSharp;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using IoTHub;
using SerialDevice;
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Monitors;
using TORMEVEL.Contracts.Service.Messages;
using TORMEVEL.IoTHub.DotnetConnector;
using TORMEVEL.Monitor;
using TORMEVEL.Monitors;
using Xunit;
using static TORMEVEL.Contracts.Monitors.MonitorEvent;

namespace Kiosk.Tests
{
    /// <summary>A child monitor whose events the test writes.</summary>
    internal class ScriptedMonitor : IMonitor
    {
        /// <summary>
        /// Tests call OnNext on this subject to emit events, and Events hands the same subject to
        /// subscribers.
        /// </summary>
        public readonly Subject<IMonitorEvent> Source = new Subject<IMonitorEvent>();
        public ScriptedMonitor(string name) { Name = name; }
        public IObservable<IMonitorEvent> Events => Source;
        public string Name { get; }
        public long Interval => 60000;
        public bool WasReset;
        /// <summary>
        /// Task.FromResult gives an already completed task, so each lifecycle call finishes at
        /// once.
        /// </summary>
        public Task Start() => Task.FromResult(true);
        public Task Pause() => Task.FromResult(true);
        public Task Resume() => Task.FromResult(true);
        /// <summary>
        /// Records the call so a test can see whether a parent reset this child.
        /// </summary>
        public Task Reset() { WasReset = true; return Task.FromResult(true); }
        public Task Stop() => Task.FromResult(true);
        public void SetRequestUpdateFunc(Action requestUpdate) { }
        public void Dispose() { }
    }

    /// <summary>
    /// The monitors of 017, made as Program.StartMonitoring makes them. One class: the monitors' stop
    /// flags are static, so these tests must not run at the same time.
    /// </summary>
    public class MonitorTests
    {
        /// <summary>
        /// The assembly name is the class name up to its last dot, so A.B.C loads from assembly
        /// A.B. The case-insensitive lookup needs a constructor taking a long interval, a name and
        /// two objects, and Unwrap turns the returned handle into the monitor.
        /// </summary>
        private static IMonitor FromMonitorsJson(string className, long interval, string name, object connector = null, object gui = null) =>
            (IMonitor)Activator.CreateInstance(className.Substring(0, className.LastIndexOf('.')), className, true, BindingFlags.Default, null,
                new object[] { interval, name, connector, gui }, null, null).Unwrap();

        internal static BlockingCollection<IMonitorEvent> Collect(IMonitor monitor, out IDisposable subscription)
        {
            var events = new BlockingCollection<IMonitorEvent>();
            monitor.Start().Wait();
            // Subscribed from the thread pool, as Program does, so the monitors' loops never wait for the test's thread.
            subscription = Task.Run(() => monitor.Events.Subscribe(events.Add)).Result;
            return events;
        }

        internal static T Next<T>(BlockingCollection<IMonitorEvent> events, Func<T, bool> match) where T : class, IMonitorEvent
        {
            // One ten-second deadline covers the whole search, not each take. Once it passes, the
            // remaining time is negative, say -3 ms. TryTake rejects values below -1 and treats -1
            // as waiting forever, so clamping to 0 turns that case into a last poll.
            var until = DateTime.UtcNow.AddSeconds(10);
            while (events.TryTake(out var e, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            {
                // Events that do not match are discarded, so a later Next cannot see them and the
                // order of Next calls matters.
                if (e is T m && match(m)) return m;
            }
            throw new TimeoutException("No matching monitor event");
        }

        internal static MonitorEvent Next(BlockingCollection<IMonitorEvent> events, Func<MonitorEvent, bool> match) => Next<MonitorEvent>(events, match);

        [Fact]
        public void StorageMonitor_ReportsTheFreeSpaceOfTheProgramsDrive_AndAHeartbeat()
        {
            // The monitor measures the drive of the program's entry assembly, which a test host lacks:
            // a small program makes it as StartMonitoring does and prints its first two events.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid().ToString("N"))).FullName;
            // CodeBase gives a URI; the directory of its local path holds the monitor assemblies,
            // which are used both as compiler references and for MONO_PATH.
            var bin = Path.GetDirectoryName(new Uri(typeof(StorageMonitor).Assembly.CodeBase).LocalPath);
            // The executable is written into the temporary directory, whose root is what the
            // reported drive is compared with below.
            var options = new CompilerParameters(new[] { "System.dll", "System.Core.dll", Path.Combine(bin, "TORMEVEL.Monitor.dll"), Path.Combine(bin, "TORMEVEL.Contracts.dll"), Path.Combine(bin, "Newtonsoft.Json.dll") }, Path.Combine(dir, "host.exe")) { GenerateExecutable = true };
            // The host builds StorageMonitor with the same reflection call, prints each event as
            // JSON and exits after the second one. The twenty-second sleep ends the host if fewer
            // events arrive.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(options, @"
                using System; using TORMEVEL.Contracts.Monitors;
                class Host : IObserver<IMonitorEvent> {
                    int count;
                    static void Main() {
                        var monitor = (TORMEVEL.Monitor.IMonitor)Activator.CreateInstance(""TORMEVEL.Monitor"", ""TORMEVEL.Monitor.StorageMonitor"", true, 0, null, new object[] { 60000L, ""StorageMonitor"", null, null }, null, null).Unwrap();
                        monitor.Start().Wait();
                        monitor.Events.Subscribe(new Host());
                        System.Threading.Thread.Sleep(20000);
                    }
                    public void OnNext(IMonitorEvent e) { Console.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(e)); if (++count == 2) Environment.Exit(0); }
                    public void OnError(Exception e) { }
                    public void OnCompleted() { }
                }");
            Assert.Empty(compiled.Errors);
            // Output redirection requires UseShellExecute to be off; the mono runtime runs the
            // host.
            var start = new ProcessStartInfo("mono", Path.Combine(dir, "host.exe")) { UseShellExecute = false, RedirectStandardOutput = true };
            // MONO_PATH lets the host find its referenced assemblies in the test output directory.
            start.EnvironmentVariables["MONO_PATH"] = bin;
            string[] lines;
            using (var host = Process.Start(start))
            {
                // ReadToEnd returns once the host exits, and each non-empty line is one serialized
                // event.
                lines = host.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            Directory.Delete(dir, true);

            var storage = JObject.Parse(lines[0]);
            Assert.Equal("StorageMonitor", (string)storage["sourceType"]);
            Assert.Equal("Storage", (string)storage["sourceId"]);
            // The first report already carries the drive's own state.
            var drive = new DriveInfo(Path.GetPathRoot(dir));
            // The expected flags come from the same drive. It counts as near full when free space
            // is under 10 percent of the total, so 5 GB free of 100 GB is near full, and as full
            // only at zero free bytes.
            Assert.Equal(new JArray(drive.AvailableFreeSpace * 100.0 / drive.TotalSize < 10, drive.AvailableFreeSpace == 0),
                new JArray(storage["details"][0]["diskNearFull"], storage["details"][1]["diskFull"]));
            Assert.True((long)storage["details"][2]["currentAvailableSpace"] > 0);
            Assert.Equal(Path.GetPathRoot(dir), (string)storage["details"][3]["currentDiskRootDirectory"]);
            // The second event is the heartbeat, whose first detail names the monitor.
            Assert.Equal("StorageMonitor", (string)JObject.Parse(lines[1])["details"][0]["sourceId"]);
        }

        [Fact]
        public void ShellProcessMonitor_AsksTheRunningShellForItsFigures_AndReportsAMissingShell()
        {
            var gui = new RecordingGui();
            // The reply arrives 300 ms after the request, so the monitor must pick up figures
            // published later; CreationTime is in Unix milliseconds.
            gui.Answer = message => Task.Delay(300).ContinueWith(_ => ShellProcessInfoObservable.OnNextShellProcessInfo(new ShellProcessInfo { CreationTime = 1700000000000, CPUUsage = 12 }));
            var monitor = FromMonitorsJson("TORMEVEL.Monitor.ShellProcessMonitor", 200, "ShellProcessMonitor", null, gui);
            var events = Collect(monitor, out var subscription);
            using (subscription)
            {
                // No process with the shell's name runs yet, so the first report says it is not
                // running.
                Assert.False(Next(events, e => e.details[0] is ShellProcess.IsRunning).details.OfType<ShellProcess.IsRunning>().Single().isRunning);

                var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "shell-" + Guid.NewGuid().ToString("N"))).FullName;
                // A copy of sleep under the shell's file name gives a real process of that name,
                // alive for the 30 seconds passed below.
                File.Copy("/bin/sleep", Path.Combine(dir, "kiosk-shell"));
                using (var shell = Process.Start(Path.Combine(dir, "kiosk-shell"), "30"))
                {
                    try
                    {
                        var running = Next(events, e => e.details.OfType<ShellProcess.IsRunning>().Any(d => d.isRunning));
                        Assert.IsType<GetShellProcessInfoMessage>(gui.Sent.Last());
                        // The millisecond creation time comes back as the matching DateTimeOffset.
                        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1700000000000), running.details.OfType<ShellProcess.CreationTime>().Single().creationTime);
                        Assert.Equal(12, running.details.OfType<ShellProcess.CPUUsage>().Single().itsCPUUsage);

                        // A shell that answers at once is heard too.
                        gui.Answer = message => ShellProcessInfoObservable.OnNextShellProcessInfo(new ShellProcessInfo { CreationTime = 1700000000000, CPUUsage = 34 });
                        // The match is on 34, so it proves the second, immediate answer was heard
                        // rather than the earlier 12.
                        Next(events, e => e.details.OfType<ShellProcess.CPUUsage>().Any(d => Equals(d.itsCPUUsage, 34)));
                    }
                    finally
                    {
                        // The process is killed in finally so the sleeping copy never outlives a
                        // failed assertion.
                        shell.Kill();
                        Directory.Delete(dir, true);
                    }
                }
            }
        }

        [Fact]
        public void A_monitor_stops_when_nothing_subscribed_to_it_and_while_it_is_paused()
        {
            var monitors = new[] { "StorageMonitor", "ShellProcessMonitor", "ConnectionMonitor" }
                .Select(name => FromMonitorsJson("TORMEVEL.Monitor." + name, 200, name, null, new RecordingGui())).Append(new FakeMonitor(200));
            foreach (var monitor in monitors)
            {
                monitor.Start().Wait();
                // Stop runs on the pool so that a hanging Stop fails the assertion after ten
                // seconds instead of blocking; the monitor's name labels the failure.
                Assert.True(Task.Run(() => monitor.Stop()).Wait(TimeSpan.FromSeconds(10)), monitor.Name);
            }

            var storage = FromMonitorsJson("TORMEVEL.Monitor.StorageMonitor", 200, "StorageMonitor");
            var events = Collect(storage, out var subscription);
            using (subscription)
            {
                // Waiting for a heartbeat ensures the monitor's loop is running before it is
                // paused.
                Next(events, e => e.details[0] is Heartbeat);
                storage.Pause();
                try
                {
                    Assert.True(Task.Run(() => storage.Stop()).Wait(TimeSpan.FromSeconds(10)));
                }
                finally
                {
                    // Resumed in finally so the monitor is not left paused.
                    storage.Resume();
                }
            }
        }

        [Fact]
        public async Task ConnectionMonitor_ReportsTheHubConnectionGoingDownAndUp()
        {
            var data = Path.Combine(Path.GetTempPath(), "connection-" + Guid.NewGuid().ToString("N"));
            // The server is created with port 0 and the actual port read back from DevicePort, so
            // the restart below can reuse that port.
            var hub = new IoTHubServer(data, 0, 0);
            var port = hub.DevicePort;
            var connector = await DotnetIoTHubConnector.CreateFromConnectionString($"HostName=127.0.0.1:{port};DeviceId=kiosk-1;SharedAccessKey=none;");
            {
                var monitor = FromMonitorsJson("TORMEVEL.Monitor.ConnectionMonitor", 200, "ConnectionMonitor", connector, new RecordingGui());
                var events = Collect(monitor, out var subscription);
                using (subscription)
                {
                    Next(events, e => e.details[0] is Heartbeat);
                    // Disposing the server drops the connection, which the monitor reports as
                    // Connecting.
                    hub.Dispose();
                    Assert.Equal("Connecting", Next(events, e => e.sourceId == "Connection").details.OfType<Connection.Status>().Single().status);

                    // A new server on the same port and data directory lets the connector
                    // reconnect.
                    hub = new IoTHubServer(data, port, 0);
                    Assert.Equal("Connected", Next(events, e => e.sourceId == "Connection").details.OfType<Connection.Status>().Single().status);
                }
            }
            connector.Dispose();
            hub.Dispose();
            // The hub may still be writing the last HelloCloud event.
            for (var i = 0; i < 10 && Directory.Exists(data); i++) try { Directory.Delete(data, true); } catch (IOException) { Thread.Sleep(100); }
        }

        [Fact]
        public void DeviceMonitor_PassesOnStatusEvents_NotHeartbeats_AndSendsTheKioskModulesEachInterval()
        {
            var printer = new ScriptedMonitor("WindowsPrintSpoolerMonitor-KioskPrinter");
            var device = new DeviceMonitor(300, "kiosk-1", new List<IMonitor> { printer });
            var events = Collect(device, out var subscription);
            using (subscription)
            {
                // The child's heartbeat must not be forwarded: the first event collected is the
                // printer status that follows it.
                printer.Source.OnNext(new MonitorEvent("WindowsPrintSpoolerMonitor", printer.Name, new Heartbeat(printer.Name)));
                printer.Source.OnNext(new MonitorEvent("WindowsPrintSpoolerMonitor", "KioskPrinter", new Printer.PaperEmpty(true), new Printer.Offline(false)));

                var status = Next(events, _ => true);
                Assert.Equal("KioskPrinter", status.sourceId);
                // The kiosk report carries the device ID as its sourceId and one Printer module
                // whose submodule is named after the printer.
                var kiosk = Next<ModuleMonitorEvent>(events, _ => true);
                Assert.Equal("Kiosk", kiosk.sourceType);
                Assert.Equal("kiosk-1", kiosk.sourceId);
                var module = Assert.Single(kiosk.modules);
                Assert.Equal("Printer", module.sourceType);
                var sub = Assert.Single(module.submodules);
                Assert.Equal("KioskPrinter", sub.sourceType);
                // PaperEmpty(true) becomes PaperStatus Empty rated error, and Offline(false)
                // becomes IsOffline False rated ok.
                Assert.Equal(new[] { "PaperStatus:Empty:error", "IsOffline:False:ok" }, sub.statuses.Select(s => $"{s.statusName}:{s.statusValue}:{s.warningLevel}"));
            }
        }

        [Fact]
        public void DeviceMonitor_RatesEachStatus_AndNamesEachModuleType()
        {
            var monitors = new[] { "NetsTerminalMonitor", "BoxSwitchMonitor", "ConnectionMonitor", "StorageMonitor" }.Select(n => new ScriptedMonitor(n)).ToArray();
            var device = new DeviceMonitor(300, "kiosk-1", monitors.ToList<IMonitor>());
            var events = Collect(device, out var subscription);
            using (subscription)
            {
                // An inserted card rates ok, a fatal error rates error, and an UNKNOWN server
                // connection rates warning.
                monitors[0].Source.OnNext(new MonitorEvent("NetsTerminalMonitor", "t", new Terminal.CardInserted(true), new Terminal.FatalError(true), new Terminal.ServerConnection("UNKNOWN")));
                monitors[1].Source.OnNext(new MonitorEvent("BoxSwitchMonitor", "b", new BoxSwitch.LockState("LOCKED"), new BoxSwitch.SwitchState("OPEN")));
                monitors[2].Source.OnNext(new MonitorEvent("ConnectionMonitor", "Connection", new Connection.Status("Connecting")));
                monitors[3].Source.OnNext(new MonitorEvent("StorageMonitor", "Storage", new Storage.DiskNearFull(true), new Storage.DiskRootDirectory("/")));

                var modules = Next<ModuleMonitorEvent>(events, _ => true).modules;
                // Here the modules come in the children's order. The terminal and box switch
                // monitors are renamed PaymentTerminal and IntrusionDetection, while
                // ConnectionMonitor keeps its name.
                Assert.Equal(new[]
                {
                    "PaymentTerminal IsCardInserted:True:ok HasFatalError:True:error ServerConnection:UNKNOWN:warning",
                    "IntrusionDetection LockState:LOCKED:error SwitchState:OPEN:error",
                    "ConnectionMonitor Status:Connecting:warning",
                    "Storage IsDiskNearFull:True:warning DiskRootDirectory:/:ok",
                }, modules.Select(m => m.sourceType + " " + string.Join(" ", m.statuses.Select(s => $"{s.statusName}:{s.statusValue}:{s.warningLevel}"))));
            }
        }

        [Fact]
        public void WindowsPrintSpoolerMonitor_ReportsPaperOutAndItsEnd_OnAnSnbcPrinterAfterEnablingStatusBack_AndAQueueGoneOrFailing()
        {
            var queue = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "winspool-" + Guid.NewGuid().ToString("N"))).FullName;
            // The temporary directory acts as the print queue, and the text of its status file is
            // the state the monitor reads.
            File.WriteAllText(Path.Combine(queue, "status"), "PAPER_OUT");
            var settings = new DesiredKioskSettings.PrinterSettings { PrinterQueueName = queue, PrinterControlCode = "SNBC", TimeoutPrinting = 1000, MonitorInterval = 200, MonitorStartupDelay = 0 };
            var monitor = new WindowsPrintSpoolerMonitor(settings, "WindowsPrintSpoolerMonitor-KioskPrinter", "KioskPrinter");
            var events = Collect(monitor, out var subscription);
            using (subscription)
            {
                // Each detail's first property other than code, taken in detail order, gives one
                // word of the string.
                string Flags(MonitorEvent e) => string.Join(" ", e.details.Select(d => JObject.FromObject(d).Properties().First(p => p.Name != "code").Value));
                var paperOut = Next(events, e => e.sourceId == "KioskPrinter");
                Assert.Equal("WindowsPrintSpoolerMonitor", paperOut.sourceType);
                Assert.Equal("True False True True False False", Flags(paperOut));
                // Heartbeats use the monitor's full name as sourceId, while status events use the
                // short printer name.
                Next(events, e => e.sourceId == monitor.Name && e.details[0] is Heartbeat);

                File.Delete(Path.Combine(queue, "status"));
                // Without a status file, all six flags clear.
                Assert.Equal("False False False False False False", Flags(Next(events, e => e.sourceId == "KioskPrinter")));
                // The bytes the monitor wrote to the queue, kept as a file in its printed
                // directory, must equal this sequence.
                Assert.Equal(new byte[] { 0x1D, 0x61, 0xFF }, File.ReadAllBytes(Directory.GetFiles(Path.Combine(queue, "printed")).First()));

                Directory.Delete(queue, true);
                // A removed queue gives yet another set of flags.
                Assert.Equal("True False False True False False", Flags(Next(events, e => e.sourceId == "KioskPrinter")));
                Directory.CreateDirectory(queue);
                File.WriteAllText(Path.Combine(queue, "status"), "?");
                // An unrecognised status yields only two details, both True.
                Assert.Equal("True True", Flags(Next(events, e => e.sourceId == "KioskPrinter")));
            }
            // The monitor is stopped before its queue directory is deleted.
            monitor.Stop().Wait();
            Directory.Delete(queue, true);
        }

        [Fact]
        public void Monitors_StartAgainAfterAStop()
        {
            // Two rounds, each with a new DeviceMonitor, show that stopping one in the first round
            // does not keep the next from reporting.
            foreach (var round in new[] { 1, 2 })
            {
                var child = new ScriptedMonitor("StorageMonitor");
                var device = new DeviceMonitor(200, "kiosk-1", new List<IMonitor> { child });
                var events = Collect(device, out var subscription);
                using (subscription)
                {
                    child.Source.OnNext(new MonitorEvent("StorageMonitor", "Storage", new Storage.DiskFull(false)));
                    Assert.Equal("Storage", Next<ModuleMonitorEvent>(events, _ => true).modules.Single().sourceType);
                }
                device.Stop().Wait();
            }
        }
    }

    /// <summary>BoxMonitor against a stand-in box switch on a pseudo-terminal (see BoxSwitchTests).</summary>
    [Collection("Serial devices")]
    public class BoxMonitorTests
    {
        [Fact]
        public void BoxMonitor_ReportsAMissingSwitch_ThenTheSwitch_LocksOnceItIsClosed_AndFollowsTheDoorOpenAndClosedAgain()
        {
            // The lock file is removed so that its creation on locking can be checked.
            File.Delete("switch.lock");
            var boxSwitch = SerialDevicesCollection.Device("/dev/ttyUSB74", loopback: true);
            // Auto detection is off and ComPort points at a port with no device, so the first
            // report is for a missing switch.
            var settings = new DesiredBoxSwitchSettings { Interval = 100, AutoDetectComPort = false, ComPort = "/dev/ttyUSB79" };
            var monitor = new BoxMonitor(settings, "BoxSwitchMonitor");
            var events = MonitorTests.Collect(monitor, out var subscription);
            using (subscription)
            {
                // Skips heartbeats and joins each detail's lock or switch state into one string.
                string Next() => string.Join(" ", MonitorTests.Next(events, e => !(e.details[0] is Heartbeat)).details
                    .Select(d => d is BoxSwitch.LockState l ? l.lockState : ((BoxSwitch.SwitchState)d).switchState));
                Assert.Equal("0 1", Next());
                // The monitor keeps this settings object, so changing ComPort takes effect at a
                // later probe.
                settings.ComPort = boxSwitch.PortName;
                Assert.Equal("UNLOCKED UNKNOWN", Next());
                Assert.Equal("LOCKED CLOSED", Next());
                Assert.True(File.Exists("switch.lock"));
                // Turning loopback off makes the switch read as open.
                boxSwitch.Loopback = false;
                Assert.Equal("LOCKED OPEN", Next());
                // The monitor probes the open door again before it closes.
                MonitorTests.Next(events, e => e.details[0] is Heartbeat);
                MonitorTests.Next(events, e => e.details[0] is Heartbeat);
                boxSwitch.Loopback = true;
                Assert.Equal("LOCKED CLOSED", Next());
            }
            monitor.Stop().Wait();
            // The device's port file and the lock file are removed.
            File.Delete(boxSwitch.PortName);
            File.Delete("switch.lock");
        }
    }
}

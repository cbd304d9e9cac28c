/*
 * Watches a shell process and reports its health as monitor events. Each subscription to the
 * sequence built by Start runs a loop. The loop waits the interval, skips the pass while paused,
 * and checks whether a process with the configured name exists. If it does, the loop asks the GUI
 * side for process statistics over the GUI connector, awaits the answer on a shared reply stream,
 * and adds system memory figures read through WMI. Every pass that is not skipped ends with a
 * heartbeat, even a failed one, and Pause, Resume and Stop use static flags shared by all
 * instances of this class.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Interfaces;
using TORMEVEL.Contracts.Monitors;
using TORMEVEL.Contracts.Service.Messages;
using TORMEVEL.IoTHub;

using log4net;

using Newtonsoft.Json;

namespace TORMEVEL.Monitor
{
    public class ShellProcessMonitor : IMonitor, IDisposable
    {
        public string Name { get; }

        public IObservable<IMonitorEvent> Events => events;

        public long Interval
        {
            get { return _interval; }
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(ShellProcessMonitor));
        private static bool _locked = false;
        private static bool _isRequestingStop = false;
        private IObservable<IMonitorEvent> events;
        private long _interval;
        /// <summary>
        /// Two minutes and ten seconds, which is how long a poll waits for the shell's reply.
        /// </summary>
        private TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);
        /// <summary>
        /// Default process name, used unless the app setting is non-blank.
        /// Process.GetProcessesByName matches the name without its file extension.
        /// </summary>
        private string processName = "fo.kiosk.electron-shell";

        private bool processRunning = false;
        private IGuiConnector guiConnector;
        private static bool _isRunning;
        private Action RequestUpdateFunc;

        /// <summary>
        /// guiConnector is needed whenever the process is found, because each such poll broadcasts
        /// through it.
        /// </summary>
        public ShellProcessMonitor(long interval, string name = "", IIoTHubConnector connector = null, IGuiConnector guiConnector = null)
        {
            this._interval = interval;
            this.Name = name;

            this.guiConnector = guiConnector;

            // A missing or whitespace-only setting keeps the default name.
            if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["TORMEVEL.Monitor.ShellProcessName"]))
            {
                this.processName = ConfigurationManager.AppSettings["TORMEVEL.Monitor.ShellProcessName"];
            }
        }

        public Task Start()
        {
            if (this.events == null)
            {
                Log.Info($"ShellProcessMonitor started with interval {this._interval} ms.");

                _isRequestingStop = false;
                this.events = Observable.Create<IMonitorEvent>(async observer =>
                {
                    _isRunning = true;
                    // Because this is a do-while, one full pass runs after subscribing before the
                    // stop flag is first checked.
                    do
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(_interval));
                        if (_locked)
                        {
                            // Inside a do-while, continue jumps to the stop check. A paused pass
                            // therefore sends no heartbeat, unlike a failed one.
                            continue;
                        }

                        try
                        {
                            // Any process with this name counts as running, so two copies are
                            // still reported as a single running shell.
                            if (Process.GetProcessesByName(this.processName).Length == 0)
                            {
                                this.processRunning = false;
                            }
                            else
                            {
                                this.processRunning = true;
                            }

                            if (this.processRunning)
                            {
                                // The reply is subscribed to before the request is broadcast, so
                                // a quick answer is not missed, and a reply that never arrives
                                // ends the wait after the default timeout, as a failed poll.
                                var reply = ShellProcessInfoObservable.Instance.FirstAsync().Timeout(_defaultTimeout).ToTask();
                                await this.guiConnector.BroadcastAsync(new GetShellProcessInfoMessage());

                                // Timeout makes this await throw a TimeoutException once the
                                // default timeout has passed. The catch logs it, the finally still
                                // sends a heartbeat, and no process event goes out for that pass.
                                ShellProcessInfo processInfo = await reply;

                                // Read only while the shell runs, so a stopped shell yields an
                                // event that carries just the running flag.
                                var memInfo = getSystemMemoryInfo();

                                // CreationTime from the shell is read as Unix epoch milliseconds
                                // and converted to the machine's local time zone; for example,
                                // 1500 becomes 1.5 seconds past the epoch.
                                observer.OnNext(new TORMEVEL.Contracts.Monitors.MonitorEvent(
                                    "ShellProcessMonitor",
                                    this.Name,
                                    new TORMEVEL.Contracts.Monitors.MonitorEvent.ShellProcess.IsRunning(this.processRunning),
                                    new TORMEVEL.Contracts.Monitors.MonitorEvent.ShellProcess.CreationTime(DateTimeOffset.FromUnixTimeMilliseconds(processInfo.CreationTime).ToLocalTime()),
                                    new TORMEVEL.Contracts.Monitors.MonitorEvent.ShellProcess.CPUUsage(processInfo.CPUUsage),
                                    new TORMEVEL.Contracts.Monitors.MonitorEvent.ShellProcess.HeapStatistics(processInfo.HeapStatistics),
                                    new TORMEVEL.Contracts.Monitors.MonitorEvent.ShellProcess.BlinkMemoryInfo(processInfo.BlinkMemoryInfo),
                                    new TORMEVEL.Contracts.Monitors.MonitorEvent.ShellProcess.ProcessMemoryInfo(processInfo.ProcessMemoryInfo),
                                    new TORMEVEL.Contracts.Monitors.MonitorEvent.ShellProcess.SystemMemoryInfo(memInfo)
                                ));
                            }
                            else
                            {
                                observer.OnNext(new TORMEVEL.Contracts.Monitors.MonitorEvent(
                                    "ShellProcessMonitor",
                                    this.Name,
                                    new TORMEVEL.Contracts.Monitors.MonitorEvent.ShellProcess.IsRunning(this.processRunning)
                                ));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions are logged and swallowed, so one bad poll ends neither
                            // the loop nor the sequence.
                            Log.Error("Exception caught: " + ex);
                        }
                        finally
                        {
                            observer.OnNext(new TORMEVEL.Contracts.Monitors.MonitorEvent(
                                "ShellProcessMonitor",
                                this.Name,
                                new TORMEVEL.Contracts.Monitors.MonitorEvent.Heartbeat(this.Name)));
                        }
                    } while (!_isRequestingStop);
                    _isRunning = false;
                });

                return Task.FromResult(true);
            }
            else
            {
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Queries the Win32_OperatingSystem WMI class and returns an anonymous object holding four
        /// memory figures. If the query fails, the error is logged and every figure stays null.
        /// </summary>
        private static object getSystemMemoryInfo()
        {
            object totalVisibleMemoryInKB = null;
            object freePhysicalMemoryInKB = null;
            object totalVirtualMemoryInKB = null;
            object freeVirtualMemoryInKB = null;

            try
            {
                ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");

                // If more than one row came back, the last row's values would be the ones
                // returned.
                foreach (ManagementObject resultItem in search.Get())
                {
                    totalVisibleMemoryInKB = resultItem["TotalVisibleMemorySize"];
                    freePhysicalMemoryInKB = resultItem["FreePhysicalMemory"];
                    totalVirtualMemoryInKB = resultItem["TotalVirtualMemorySize"];
                    freeVirtualMemoryInKB = resultItem["FreeVirtualMemory"];
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            return new { totalVisibleMemoryInKB, freePhysicalMemoryInKB, totalVirtualMemoryInKB, freeVirtualMemoryInKB };
        }

        public Task Pause()
        {
            _locked = true;
            Log.Info("ShellProcessMonitor paused.");

            return Task.FromResult(true);
        }

        public Task Resume()
        {
            _locked = false;
            Log.Info("ShellProcessMonitor resumed.");

            return Task.FromResult(true);
        }

        public void Dispose()
        {
        }

        public Task Stop()
        {
            Log.Info("ShellProcessMonitor stopping...");

            _isRequestingStop = true;
            while (_isRunning)
            {
                // This blocks the calling thread. The loop sees the flag only after its delay and,
                // while the shell runs, only after a reply or a timeout, so Stop can wait more
                // than two minutes.
                Task.Delay(TimeSpan.FromSeconds(2)).Wait();
            }

            Log.Info("ShellProcessMonitor stopped.");

            return Task.FromResult(true);
        }

        public void SetRequestUpdateFunc(Action requestUpdate)
        {
            this.RequestUpdateFunc = requestUpdate;
        }

        public Task Reset()
        {
            // Always returns false, since nothing here can be reset.
            Log.Debug($"{this.GetType().Name} is not resetable.");
            return Task.FromResult(false);
        }
    }
}

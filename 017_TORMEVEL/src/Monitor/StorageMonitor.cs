/*
 * Reports the free space on the drive that holds the application's entry assembly. Each
 * subscription to the sequence built by Start runs a loop that reads the drive, sends one storage
 * event, then a heartbeat, and then sleeps. The storage event carries the near-full and full
 * flags, the free byte count and the root directory. Pause, Resume and Stop use static flags
 * shared by every instance of this class, and Stop blocks until the loop has ended.
 */
using System;
using System.IO;
using System.Reflection;
using System.Management;
using System.Reactive.Linq;
using System.Threading.Tasks;

using TORMEVEL.Contracts.Monitors;
using TORMEVEL.IoTHub;

using log4net;

namespace TORMEVEL.Monitor
{
    public class StorageMonitor : IMonitor, IDisposable
    {
        public string Name { get; }

        public IObservable<IMonitorEvent> Events => events;

        public long Interval
        {
            get { return _interval; }
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(StorageMonitor));
        /// <summary>
        /// These flags are static and shared across instances. Stop sets a flag that the next
        /// Start clears.
        /// </summary>
        private static bool _locked = false;
        private static bool _isRequestingStop = false;
        private IObservable<IMonitorEvent> events;
        private long _interval;
        private TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);
        /// <summary>
        /// Percentage of the total size below which free space counts as near full.
        /// </summary>
        private int thresholdPercentage = 10;
        private bool diskNearFull = false;
        private bool diskFull = false;
        private static bool _isRunning;
        private Action RequestUpdateFunc;

        public StorageMonitor(long interval, string name = "", IIoTHubConnector connector = null, TORMEVEL.Contracts.Interfaces.IGuiConnector guiConnector = null)
        {
            this._interval = interval;
            this.Name = name;
        }

        public Task Start()
        {
            if (this.events == null)
            {
                Log.Info($"StorageMonitor started with interval {this._interval} ms and threshold {thresholdPercentage} percent.");

                _isRequestingStop = false;
                // Unlike the loops that wait first, this one sends its first report right after
                // subscribing, because the sleep follows the report.
                this.events = Observable.Create<IMonitorEvent>(async observer =>
                {
                    _isRunning = true;
                    while (!_isRequestingStop)
                    {
                        try
                        {
                            // Any failure while reading the drive is caught below, and that pass
                            // then sends only a heartbeat.
                            DriveInfo driveInformation = new DriveInfo(Path.GetPathRoot(Assembly.GetEntryAssembly().Location));

                            long availableSpace = driveInformation.AvailableFreeSpace;
                            string rootDirectory = driveInformation.RootDirectory.ToString();

                            bool isDiskNearFull = false;
                            bool isDiskFull = false;

                            // Full means exactly zero bytes available. AvailableFreeSpace is the
                            // space open to the current user, which can be less than the drive's
                            // total free space.
                            if (driveInformation.AvailableFreeSpace.Equals(0))
                            {
                                isDiskFull = true;
                            }

                            // The cast to double keeps the fraction from truncating to zero. For
                            // example, 5 GB free of 100 GB gives 5, below 10, so near full, while
                            // 10 GB free gives exactly 10, which is not below it. A full disk also
                            // counts as near full.
                            if ((((double)driveInformation.AvailableFreeSpace / driveInformation.TotalSize) * 100) < thresholdPercentage)
                            {
                                isDiskNearFull = true;
                            }                           

                            observer.OnNext(new TORMEVEL.Contracts.Monitors.MonitorEvent(
                                "StorageMonitor",
                                "Storage",
                                new TORMEVEL.Contracts.Monitors.MonitorEvent.Storage.DiskNearFull(isDiskNearFull),
                                new TORMEVEL.Contracts.Monitors.MonitorEvent.Storage.DiskFull(isDiskFull),
                                new TORMEVEL.Contracts.Monitors.MonitorEvent.Storage.AvailableSpace(availableSpace),
                                new TORMEVEL.Contracts.Monitors.MonitorEvent.Storage.DiskRootDirectory(rootDirectory)
                            ));

                            // Stored only after the event has been sent, so an exception earlier
                            // in the pass leaves the previous values in place.
                            diskNearFull = isDiskNearFull;
                            diskFull = isDiskFull;

                        }
                        catch (Exception ex)
                        {
                            Log.Error("Exception caught: " + ex);
                        }
                        finally
                        {
                            observer.OnNext(new TORMEVEL.Contracts.Monitors.MonitorEvent(
                                "StorageMonitor",
                                this.Name,
                                new TORMEVEL.Contracts.Monitors.MonitorEvent.Heartbeat(this.Name)));
                        }

                        // The sleep is placed after the report, and it repeats while paused. A
                        // paused monitor therefore sends nothing until it is resumed or stopped.
                        do
                        {
                            await Task.Delay(TimeSpan.FromMilliseconds(_interval));
                        } while (_locked && !_isRequestingStop);
                    }
                    _isRunning = false;
                });

                return Task.FromResult(true);
            }
            else
            {
                return Task.FromResult(false);
            }
        }

        public Task Pause()
        {
            _locked = true;
            Log.Info("StorageMonitor paused.");

            return Task.FromResult(true);
        }

        public Task Resume()
        {
            _locked = false;
            Log.Info("StorageMonitor resumed.");

            return Task.FromResult(true);
        }

        public void Dispose()
        {
        }

        public Task Stop()
        {
            Log.Info("StorageMonitor stopping...");

            _isRequestingStop = true;
            // Blocks the caller in 2-second steps until the loop has ended.
            while (_isRunning)
            {
                Task.Delay(TimeSpan.FromSeconds(2)).Wait();
            }

            Log.Info("StorageMonitor stopped.");

            return Task.FromResult(true);
        }

        public void SetRequestUpdateFunc(Action requestUpdate)
        {
            this.RequestUpdateFunc = requestUpdate;
        }

        /// <summary>
        /// Always returns false, since nothing here can be reset.
        /// </summary>
        public Task Reset()
        {
            Log.Debug($"{this.GetType().Name} is not resetable.");
            return Task.FromResult(false);
        }
    }
}

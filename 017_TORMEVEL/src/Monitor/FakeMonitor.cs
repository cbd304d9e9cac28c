/*
 * Sends a heartbeat on a timer without probing anything, so the monitor pipeline can run on its
 * own. Start builds a cold sequence once. Each subscription runs a loop that waits the interval,
 * skips the pass while paused, and otherwise sends one heartbeat. Pause, Resume and Stop work
 * through static flags, so they reach every instance of this class, and Stop blocks until the loop
 * has ended.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TORMEVEL.Contracts.Monitors;
using log4net;

namespace TORMEVEL.Monitor
{
    public class FakeMonitor : IMonitor, IDisposable
    {
        /// <summary>
        /// Null until Start has run, so subscribers must wait for Start.
        /// </summary>
        public IObservable<IMonitorEvent> Events => events;

        private IObservable<IMonitorEvent> events;

        private static readonly ILog Log = LogManager.GetLogger(typeof(FakeMonitor));
        private static bool _locked = false;
        private static bool _isRequestingStop = false;
        private long _interval;
        private static bool _isRunning;

        public long Interval
        {
            get { return _interval; }
        }

        public string Name { get; }

        /// <summary>
        /// The interval is in milliseconds, since the loop passes it to TimeSpan.FromMilliseconds.
        /// </summary>
        public FakeMonitor(long interval, string name = "FakeMonitor")
        {
            _interval = interval;
            Name = name;
        }

        public Task Start()
        {
            // The sequence is built only once. A later Start, even after Stop, returns false and
            // leaves the stop flag as it is.
            if (this.events == null)
            {
                Log.Info($"FakeMonitor started.");

                _isRequestingStop = false;
                // Observable.Create is cold: the loop runs per subscriber and only after
                // subscription, so the running flag is set there and a Stop with nothing
                // subscribed returns at once.
                this.events = Observable.Create<IMonitorEvent>(async observer =>
                {
                    _isRunning = true;
                    while (!_isRequestingStop)
                    {
                        // The wait comes before each heartbeat, so with an interval of 1000 the
                        // first heartbeat arrives about one second after subscribing.
                        await Task.Delay(TimeSpan.FromMilliseconds(_interval));
                        if (_locked)
                        {
                            continue;
                        }
                        observer.OnNext(new TORMEVEL.Contracts.Monitors.MonitorEvent(
                            "FakeMonitor",
                            "fake",
                            new TORMEVEL.Contracts.Monitors.MonitorEvent.Heartbeat(Name)));

                    }
                    // When the lambda's task completes here, Rx ends the sequence for that
                    // subscriber.
                    _isRunning = false;
                });

                return Task.FromResult(true);
            }
            else
            {
                return Task.FromResult(false);
            }
        }

        public void Dispose()
        {
        }

        public Task Pause()
        {
            _locked = true;
            Log.Info("FakeMonitor paused.");

            return Task.FromResult(true);
        }

        public Task Resume()
        {
            _locked = false;
            Log.Info("FakeMonitor resumed.");

            return Task.FromResult(true);
        }

        public Task Stop()
        {
            Log.Info("FakeMonitor stopping...");

            // The static stop flag stays set until the next Start on any instance.
            _isRequestingStop = true;
            // The loop sees the flag only after its current delay, so Stop can block for up to one
            // interval plus a 2-second step.
            while (_isRunning)
            {
                Task.Delay(TimeSpan.FromSeconds(2)).Wait();
            }

            Log.Info("FakeMonitor stopped.");

            return Task.FromResult(true);
        }

        public void SetRequestUpdateFunc(Action requestUpdate)
        {
        }

        /// <summary>
        /// Always returns false, since nothing here can be reset.
        /// </summary>
        public Task Reset()
        {
            Log.Info($"{this.GetType().Name} is not resetable.");
            return Task.FromResult(false);
        }
    }
}

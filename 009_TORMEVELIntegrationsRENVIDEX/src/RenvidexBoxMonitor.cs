/*
 * Polls a kiosk status web service on a fixed interval and publishes what it finds as monitor
 * events through a cold observable. Start only builds the observable, and the polling loop runs
 * once something subscribes. Each pass waits, fetches the box switch status through a lazily
 * opened SOAP client, and emits a box event when lock or switch state changed. It then emits a
 * running or stopped state, and a heartbeat after every pass. Pause, Resume and Stop steer the
 * loop through static flags, so all instances of the class share them, and Reset or a failed poll
 * clears the remembered status so the next reading is published.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using TORMEVEL.Contracts.Monitors;
using static TORMEVEL.Contracts.Monitors.MonitorEvent;
using TORMEVEL.Integrations.RENVIDEX.wsStatusWeb;
using TORMEVEL.Monitor;
using log4net;
using Newtonsoft.Json;
using WsStatus = TORMEVEL.Integrations.RENVIDEX.wsStatusWeb;
using SwitchStatus = TORMEVEL.Integrations.RENVIDEX.wsStatusWeb.SwitchStatus;

namespace TORMEVEL.Integrations.RENVIDEX
{
    // Inside the namespace, so it comes before the BoxSwitch namespace of 008.
    using BoxSwitch = TORMEVEL.Contracts.Monitors.MonitorEvent.BoxSwitch;

    public class RenvidexBoxMonitor : IMonitor, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RenvidexBoxMonitor));
        /// <summary>
        /// Set by Stop and read by the loop as its exit condition; Start clears it only when it
        /// builds a new observable.
        /// </summary>
        private static bool _isRequestingStop = false;
        /// <summary>
        /// True while a subscribed loop is running; Stop blocks until it turns false again.
        /// </summary>
        private static bool _isRunning;

        private IObservable<IMonitorEvent> events;
        /// <summary>
        /// Set by Pause; while true the loop keeps waiting in interval steps instead of polling.
        /// </summary>
        private static bool _locked = false;
        private KioskStatusWsClient _wsClient;
        /// <summary>
        /// Used when the configured timeout is zero: two minutes and ten seconds.
        /// </summary>
        private TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);
        /// <summary>
        /// Delay before each poll, in milliseconds.
        /// </summary>
        private long _interval;
        /// <summary>
        /// Last reading, compared against each new one; null means the next non-null reading is
        /// published whether or not it changed.
        /// </summary>
        private SwitchStatus _currentStatus;
        private RenvidexWSClientConfiguration _clientConfiguration;
        private Action RequestUpdateFunc;
        /// <summary>
        /// Logged on subscription and switched to "restarted" after the first, so later
        /// subscriptions, including those made by Retry, log "restarted".
        /// </summary>
        private string startedString = "started";
        public string Name { get; }

        public IObservable<IMonitorEvent> Events { get => events; }
        public long Interval { get => _interval; }


        public RenvidexBoxMonitor(RenvidexWSClientConfiguration clientConfiguration, long interval, string name = "")
        {
            _interval = interval;
            _clientConfiguration = clientConfiguration;
            Name = name;
        }

        public Task Start()
        {
            // If this instance already has an observable, nothing is built and the task result is
            // false.
            if (events == null)
            {
                _isRequestingStop = false;
                events = Observable.Create<IMonitorEvent>(async observer =>
                {
                    Log.Info("RenvidexBoxMonitor " + startedString + ".");
                    startedString = "restarted";
                    _isRunning = true;

                    while (!_isRequestingStop)
                    {
                        // The wait comes before the poll, so the first reading arrives one
                        // interval after subscription; with 500 the loop waits 500 ms, and while
                        // paused it keeps waiting in further 500 ms steps, leaving early only when
                        // stop is requested.
                        do
                        {
                            await Task.Delay(TimeSpan.FromMilliseconds(_interval));
                        }
                        while (_locked && !_isRequestingStop);

                        try
                        {
                            SwitchStatus currentBoxStatus = GetSwitchBoxStatus();

                            // A null reading publishes no box event, but still reports running and
                            // clears the stored status below.
                            if (currentBoxStatus != null )
                            {
                                if (_currentStatus == null || statusChanged(currentBoxStatus, _currentStatus))
                                    observer.OnNext(new MonitorEvent("RenvidexBoxMonitor", Name, new BoxSwitch.LockState(currentBoxStatus.LockState.ToString()), 
                                                                     new BoxSwitch.SwitchState(currentBoxStatus.SwitchState.ToString())));
                            }
                            
                            observer.OnNext(new MonitorEvent("RenvidexMonitor", Name, new RenvidexState("Running")));

                            // Stored after publishing so the comparison above always uses the
                            // previous reading.
                            _currentStatus = currentBoxStatus;

                        }
                        catch (System.ServiceModel.FaultException e)
                        {
                            // A service fault only logs: no state events besides the heartbeat are
                            // sent and the stored status is kept.
                            Log.Error("GetLastKnownStatus faulted on kiosk with message:  " + e.Message);
                        }
                        catch (Exception)
                        {
                            // Any other failure, including failure to open the client, is treated
                            // as the service being unreachable: fixed lock and switch values and a
                            // stopped state are published, and the status is cleared so the next
                            // good reading is published.
                            Log.Debug("Could not contact RENVIDEX. Please check that RENVIDEX is running.");
                            observer.OnNext(new MonitorEvent("RenvidexBoxMonitor", Name, new BoxSwitch.LockState("0"), new BoxSwitch.SwitchState("1")));
                            observer.OnNext(new MonitorEvent("RenvidexMonitor", Name, new RenvidexState("Stopped")));

                            _currentStatus = null;
                        }
                        finally
                        {
                            // Sent after every pass, whatever its outcome.
                            observer.OnNext(new MonitorEvent("RenvidexBoxMonitor", Name, new Heartbeat(Name)));
                        }
                    }

                    // Reached only once stop is requested; the Retry below resubscribes when the
                    // sequence faults, running the loop again from the start.
                    _isRunning = false;
                }).Retry();


                return Task.FromResult(true);
            }

            return Task.FromResult(false);


        }

        private SwitchStatus GetSwitchBoxStatus()
        {
            // The client is created on the first poll; if creation throws, the field stays null
            // and the next poll tries again.
            if (_wsClient == null)
                SetupWsClients();

            Log.Debug("Getting box status");
            // Only the box switch part of the last known status is used.
            SwitchStatus switchStatus = _wsClient.GetLastKnownStatus().BoxSwitchStatus;
            Log.Debug("Got boxswitch answer from renvidex: " + JsonConvert.SerializeObject(switchStatus, Formatting.Indented));

            return switchStatus;

        }
        private bool statusChanged(SwitchStatus status, SwitchStatus currentStatus)
        {
            // True when lock state or switch state differs by Equals; both arguments must be
            // non-null.
            if (!status.LockState.Equals(currentStatus.LockState))
                return true;
            if (!status.SwitchState.Equals(currentStatus.SwitchState))
                return true;

            return false;
        }

        private void SetupWsClients()
        {
            try
            {
                _wsClient = CreateKioskStatusWsClient(_clientConfiguration.ServerAddress, _clientConfiguration.ServerPort, _clientConfiguration.Timeout);

                Log.Info("RenvidexBoxMonitor Connected to WS at: " + _wsClient.Endpoint.Address.ToString());
            }
            catch (Exception e)
            {
                Log.Error($"RenvidexBoxMonitor Failed to create WS client for {_clientConfiguration.ServerAddress}:{_clientConfiguration.ServerPort}", e);
                // Rethrown so the poll loop's general handler reports the service as stopped.
                throw;
            }
        }


        public Task Pause()
        {
            // Does not interrupt a poll in progress; it takes effect at the loop's next wait.
            _locked = true;

            Log.Info("RenvidexBoxMonitor paused.");
            return Task.FromResult(true);
        }

        public Task Resume()
        {
            _locked = false;

                 
            Log.Info("RenvidexBoxMonitor resumed.");
            return Task.FromResult(true);
        }

        public void Dispose()
        {
            // The client exists only if at least one poll has run.
            _wsClient?.Close();
        Log.Info("RenvidexBoxMonitor disposed.");
        }

        public Task Stop()
        {
            Log.Info("RenvidexBoxMonitor stopping...");
            // Blocks the calling thread, checking every two seconds until the loop has left; if no
            // loop is running it returns at once.
            _isRequestingStop = true;
            while(_isRunning)
                Task.Delay(TimeSpan.FromSeconds(2)).Wait();
            Log.Info("RenvidexBoxMonitor stopped.");
            return Task.FromResult(true);
        }

        private KioskStatusWsClient CreateKioskStatusWsClient(string serverAddress, int serverPort, TimeSpan timeout)
        {
            var binding = new System.ServiceModel.BasicHttpBinding();
            var endpoint = new System.ServiceModel.EndpointAddress(string.Format("http://{0}:{1}/KioskWebService/StatusWeb/", serverAddress, serverPort));

            KioskStatusWsClient wsClient = new KioskStatusWsClient(binding, endpoint);
            if (timeout.Equals(new TimeSpan(0, 0, 0)))
            {
                timeout = _defaultTimeout;
            }

            wsClient.Open();
            // Set after opening, as the timeout for each call on the channel.
            wsClient.InnerChannel.OperationTimeout = timeout;
            return wsClient;
        }

        public void SetRequestUpdateFunc(Action requestUpdate)
        {
            RequestUpdateFunc = requestUpdate;
        }
        public Task Reset()
        {
            // Forces the next non-null reading to be published even if it matches the previous
            // one.
            _currentStatus = null;
            Log.Info(GetType().Name + " reset.");
            return Task.FromResult(true);
        }
    }
}

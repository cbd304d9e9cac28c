/*
 * Polls a kiosk status web service in a loop and publishes what it finds as monitor events, and
 * asks the kiosk's admin service to refresh its status when the receipt printer has been quiet or
 * a printer or terminal reports a fatal error. Start builds a cold observable, so the loop runs
 * only while something is subscribed to Events, and Retry restarts it after an error. Both web
 * service clients are created lazily on first use. Pause, Resume and Stop act only through static
 * flags that the loop reads between passes. RequestUpdate sends at most one refresh every three
 * minutes.
 */
using TORMEVEL.Contracts.Monitors;
using TORMEVEL.Integrations.RENVIDEX.wsAdminWeb;
using TORMEVEL.Integrations.RENVIDEX.wsStatusWeb;
using TORMEVEL.Monitor;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using ServiceStatus = TORMEVEL.Integrations.RENVIDEX.wsStatusWeb.ServiceStatus;

namespace TORMEVEL.Integrations.RENVIDEX
{
    /// <summary>
    /// Polls the kiosk status service, publishes version, kiosk state and RENVIDEX state each interval,
    /// and asks the kiosk to refresh its status when the receipt printer is quiet or a printer or
    /// terminal reports a fatal error.
    /// </summary>
    public class RenvidexMonitor : IMonitor
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RenvidexMonitor));
        public long Interval { get; }
        public string Name { get; }
        /// <summary>
        /// Null until Start is called. Because the observable is cold, each subscription runs its
        /// own polling loop.
        /// </summary>
        public IObservable<IMonitorEvent> Events { get; private set; }

        /// <summary>
        /// Static, so these flags are shared by every RenvidexMonitor instance in the process.
        /// </summary>
        private static bool _locked;
        /// <summary>
        /// Set by Stop and cleared by Start; the loop exits once it sees this flag.
        /// </summary>
        private static bool _isRequestingStop = false;
        /// <summary>
        /// True while a loop is running; Stop waits until it turns false.
        /// </summary>
        private static bool _isRunning;

        /// <summary>
        /// Both clients stay null until the first status poll or RequestUpdate calls
        /// SetupWsClients.
        /// </summary>
        private KioskAdminWsClient _wsAdminClient;
        private KioskStatusWsClient _wsStatusClient;
        private readonly RenvidexWSClientConfiguration _clientConfiguration;

        /// <summary>
        /// Two minutes ten seconds; used when the configured timeout is zero.
        /// </summary>
        private readonly TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);

        private readonly Dictionary<string, MonitorEvent.MonitorEventBase> childHeartbeats =
            new Dictionary<string, MonitorEvent.MonitorEventBase>();

        /// <summary>
        /// One minute in milliseconds. A receipt printer update older than this triggers
        /// RequestUpdate.
        /// </summary>
        private readonly long _maximumElapsedTimeBetweenUpdates = 60000;

        /// <summary>
        /// The version and kiosk state stay "UNKNOWN" until a status arrives. After that they keep
        /// their last values, so a pass that fails publishes the previous ones.
        /// </summary>
        private string _version = "UNKNOWN";
        private string _kioskState = "UNKNOWN";
        /// <summary>
        /// Set to "Stopped" at the start of every pass and to "Running" only once a status has
        /// arrived.
        /// </summary>
        private string renvidexState;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first RequestUpdate always passes the three-minute
        /// check.
        /// </summary>
        private DateTime _lastTimeUpdateStatus;

        public RenvidexMonitor(RenvidexWSClientConfiguration clientConfiguration, long interval, string name)
        {
            Interval = interval;
            _clientConfiguration = clientConfiguration;
            Name = name;
        }

        private class monitorHeartbeat
        {
            public string name { get; set; }
            public DateTime lastHeartbeat { get; set; }
        }


        /// <summary>
        /// Logs and rethrows any failure. Inside the polling loop that exception is caught by the
        /// general catch, and the pass reports "Stopped".
        /// </summary>
        private void SetupWsClients()
        {
            try
            {
                _wsAdminClient = CreateKioskAdminWsClient(_clientConfiguration.ServerAddress,
                    _clientConfiguration.ServerPort, _clientConfiguration.Timeout);
                Log.Info($"{nameof(RenvidexMonitor)} Admin connected to WS at: {_wsAdminClient.Endpoint.Address}");

                _wsStatusClient = CreateKioskStatusWsClient(_clientConfiguration.ServerAddress,
                    _clientConfiguration.ServerPort, _clientConfiguration.Timeout);
                Log.Info($"{nameof(RenvidexMonitor)} Status connected to WS at: {_wsStatusClient.Endpoint.Address}");
            }
            catch (Exception e)
            {
                Log.Error(
                    $"RENVIDEX Failed to create WS client for {_clientConfiguration.ServerAddress}:{_clientConfiguration.ServerPort}",
                    e);
                throw;
            }
        }

        public void Dispose()
        {
            _wsAdminClient.CloseOrAbort();
            _wsStatusClient.CloseOrAbort();
            Log.Debug($"{nameof(RenvidexMonitor)} disposed.");
        }

        public Task Pause()
        {
            // The flag is static, so this pauses every instance. A running loop notices it only
            // after its current Interval delay.
            _locked = true;
            Log.Info($"{nameof(RenvidexMonitor)} paused.");
            return Task.FromResult(true);
        }

        public Task Resume()
        {
            _locked = false;
            Log.Info($"{nameof(RenvidexMonitor)} resumed.");
            return Task.FromResult(true);
        }

        public Task Stop()
        {
            Log.Info($"{nameof(RenvidexMonitor)} stopping...");
            _isRequestingStop = true;
            // Blocks the calling thread and checks every two seconds. It returns at once if no
            // loop is running.
            while (_isRunning)
            {
                Task.Delay(TimeSpan.FromSeconds(2)).Wait();
            }

            Log.Info($"{nameof(RenvidexMonitor)} stopped.");
            return Task.FromResult(true);
        }

        public Task Start()
        {
            // Only the first call builds Events and returns a true result. Later calls return
            // false and keep the existing observable.
            if (Events == null)
            {
                _isRequestingStop = false;
                Log.Info($"{nameof(RenvidexMonitor)} started.");
                // An exception that escapes the async body becomes OnError, and Retry
                // resubscribes, which runs the loop again from the top.
                Events = Observable
                    .Create<IMonitorEvent>(async (observer) =>
                    {
                        // Set when a subscription runs the loop, so a Stop with nothing subscribed
                        // returns at once.
                        _isRunning = true;
                        while (!_isRequestingStop)
                        {
                            renvidexState = "Stopped";
                            try
                            {
                                Log.Debug("About to get last known RENVIDEX Status");
                                var status = await GetLastKnownStatus().ConfigureAwait(false);
                                // If the system booted less than a minute ago, the pass ends
                                // early. The finally block still emits events with "Stopped", but
                                // continue skips the Interval delay, so the next poll follows
                                // straight away.
                                if (status.SystemBootUpTime > DateTime.Now.AddMinutes(-1))
                                {
                                    Log.Debug($"System bootup time too recent for actual checks");
                                    continue;
                                }

                                Log.Debug($"Last known RENVIDEX Status recieved. State: {status?.KioskState}");

                                
                                if (status != null)
                                {
                                    renvidexState = "Running";

                                    _version = status.Version;
                                    _kioskState = status.KioskState.ToString();

                                    // A null LastUpdated means the kiosk has no receipt printer
                                    // information yet, so an update is requested at once.
                                    DateTime? timeOfLastLastSuccessfulReceiptPrint = status.PrinterStatus.ReceiptPrinter.LastUpdated;
                                    if (timeOfLastLastSuccessfulReceiptPrint == null)
                                    {
                                        //last print information does not exists, therefore sending an update
                                        Log.Debug("No status on receipt printer yet");
                                        RequestUpdate();
                                    }
                                    else
                                    {
                                        // For example, if LastUpdated was 90 seconds ago, this is
                                        // 90000 ms, which exceeds 60000, so RequestUpdate is
                                        // called (still subject to its three-minute limit).
                                        var timeSinceLastReceiptPrint = DateTime.Now.Subtract(timeOfLastLastSuccessfulReceiptPrint.Value);
                                        // A fatal error on either the receipt printer or the
                                        // terminal forces an update. A missing status object
                                        // counts as no error.
                                        bool printerError = status?.PrinterStatus?.ReceiptPrinter?.FatalError == true || status?.TerminalStatus?.FatalError == true;
                                        
                                        // These checks only log which parts of the status were
                                        // missing; they do not change the decision below.
                                        if (status.PrinterStatus == null)
                                        {
                                          Log.Info("Printer status was null");
                                        }
                                        else if (status.PrinterStatus.ReceiptPrinter == null)
                                        {
                                          Log.Info("PrinterStatus.ReceiptPrinter was null");
                                        }

                                        if (status.TerminalStatus == null)
                                        {
                                            Log.Info("TerminalStatus was null");
                                        }

                                        if (timeSinceLastReceiptPrint.TotalMilliseconds >
                                            _maximumElapsedTimeBetweenUpdates || printerError)
                                        {
                                            //time since last receipt print is really long, 
                                            //therefore sending an update to catch any problems on kiosk
                                            RequestUpdate();
                                        }
                                    }
                                }
                            }
                            catch (FaultException e)
                            {
                                // A FaultException means the service returned a fault; it is
                                // logged and the pass carries on to the finally block.
                                Log.Error($"RenvidexMonitor faulted on kiosk {e}");
                            }
                            catch (Exception)
                            {
                                // Any other failure lands here, such as the service being
                                // unreachable, a client setup failure or a timeout from
                                // RequestUpdate.
                                Log.Debug("Could not contact RENVIDEX. Please check that RENVIDEX is running.");
                            }
                            finally
                            {
                                // The finally block runs after every pass, whether it succeeds,
                                // fails or ends early. It always emits a state event followed by a
                                // heartbeat.
                                List<MonitorEvent.MonitorEventBase> attributes =
                                    new List<MonitorEvent.MonitorEventBase>();

                                attributes.Add(new MonitorEvent.Version(_version));
                                attributes.Add(new MonitorEvent.KioskState(_kioskState));
                                attributes.Add(new MonitorEvent.RenvidexState(renvidexState));

                                observer.OnNext(new MonitorEvent(nameof(RenvidexMonitor), Name, attributes.ToArray()));

                                // Inform that monitor is still alive and checking RENVIDEX
                                observer.OnNext(new MonitorEvent(nameof(RenvidexMonitor), Name, new MonitorEvent.Heartbeat(Name)));
                            }

                            Log.Debug($"Delaying RENVIDEXMonitor for {Interval}ms");
                            await Task.Delay(TimeSpan.FromMilliseconds(Interval));
                            // While paused the loop sleeps in Interval steps until resumed or
                            // stopped.
                            while (_locked && !_isRequestingStop)
                            {
                                Log.Debug($"Delaying RENVIDEXMonitor for {Interval}ms");
                                await Task.Delay(TimeSpan.FromMilliseconds(Interval));
                            }
                        }

                        // Reached only when a stop has been requested and the loop has finished
                        // normally.
                        _isRunning = false;
                    })
                    .Retry();
                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }

        private async Task<ServiceStatus> GetLastKnownStatus()
        {
            // Both clients are created together, and only when neither exists yet.
            if (_wsAdminClient == null && _wsStatusClient == null)
            {
                SetupWsClients();
            }

            Log.Debug("RenvidexMonitor Getting last known status in RENVIDEX.");
            return await _wsStatusClient.GetLastKnownStatusAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Public, so callers outside the loop can also ask for a refresh. The three-minute limit
        /// below applies to all callers.
        /// </summary>
        public void RequestUpdate()
        {
            if (_wsAdminClient == null && _wsStatusClient == null)
            {
                SetupWsClients();
            }

            // For example, a call two minutes after the last sent update only logs, while a call
            // four minutes after it sends a new one.
            if (DateTime.UtcNow.Subtract(_lastTimeUpdateStatus) > TimeSpan.FromMinutes(3))
            {
                Log.Info($"{nameof(RenvidexMonitor)} updating status in RENVIDEX.");
                try
                {
                    // The time is recorded before the call, so a call that times out or fails
                    // still starts the three-minute wait.
                    _lastTimeUpdateStatus = DateTime.UtcNow;
                    _wsAdminClient.UpdateStatus();
                }
                catch (TimeoutException)
                {
                    Log.Error($"RENVIDEX update timed out.");
                }
            }
            else
            {
                Log.Info($"Update in RENVIDEX already in progress.");
            }
        }

        private bool IsHeartbeat(MonitorEvent evt)
        {
            return evt.details
                .Any(y => y.code.Contains("Heartbeat"));
        }

        /// <summary>
        /// Builds a plain BasicHttpBinding client for the admin endpoint on the configured host and
        /// port. A zero timeout is replaced by the default. The channel is opened before its
        /// OperationTimeout is set.
        /// </summary>
        private KioskAdminWsClient CreateKioskAdminWsClient(string serverAddress, int serverPort, TimeSpan timeout)
        {
            BasicHttpBinding basicHttpBinding = new BasicHttpBinding();
            EndpointAddress endpointAddress =
                new EndpointAddress($"http://{serverAddress}:{serverPort}/KioskWebService/AdminWeb/");
            
            KioskAdminWsClient kioskAdminWsClient = new KioskAdminWsClient(basicHttpBinding, endpointAddress);

            if (timeout.Equals(new TimeSpan(0, 0, 0)))
            {
                timeout = _defaultTimeout;
            }

            kioskAdminWsClient.Open();
            kioskAdminWsClient.InnerChannel.OperationTimeout = timeout;
            return kioskAdminWsClient;
        }

        private KioskStatusWsClient CreateKioskStatusWsClient(string serverAddress, int serverPort, TimeSpan timeout)
        {
            BasicHttpBinding basicHttpBinding = new BasicHttpBinding();
            EndpointAddress endpointAddress =
                new EndpointAddress($"http://{serverAddress}:{serverPort}/KioskWebService/StatusWeb/");
            KioskStatusWsClient kioskStatusWsClient = new KioskStatusWsClient(basicHttpBinding, endpointAddress);

            if (timeout.Equals(new TimeSpan(0, 0, 0)))
            {
                timeout = _defaultTimeout;
            }

            kioskStatusWsClient.Open();
            kioskStatusWsClient.InnerChannel.OperationTimeout = timeout;
            return kioskStatusWsClient;
        }

        /// <summary>
        /// Does nothing; this monitor calls its own RequestUpdate instead of using a callback.
        /// </summary>
        public void SetRequestUpdateFunc(Action requestUpdate)
        {
        }

        /// <summary>
        /// Only logs. The method has no await, so the returned task is already complete.
        /// </summary>
        public async Task Reset()
        {
            Log.Debug($"{GetType().Name} reset.");
        }
    }
}

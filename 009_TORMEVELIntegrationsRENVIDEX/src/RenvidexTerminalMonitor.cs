/*
 * Polls the same kiosk status web service for the payment terminal's last known status and
 * publishes it as monitor events, with the same lifecycle as RenvidexPrinterMonitor. Start builds
 * the stream once per instance, each subscription runs its own loop, and Pause, Resume and Stop
 * act through static flags. A terminal event is sent only when one of five fields changes, and
 * RequestUpdateFunc runs only inside that changed branch. A null answer sends no terminal event
 * and clears the stored status. A failed call other than a fault reports the terminal offline, and
 * every poll attempt ends with a heartbeat.
 */
using System;
using System.Reactive.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using TORMEVEL.Contracts.Monitors;
using TORMEVEL.Integrations.RENVIDEX.wsStatusWeb;
using TORMEVEL.Monitor;
using log4net;
using Newtonsoft.Json;

namespace TORMEVEL.Integrations.RENVIDEX
{
    public class RenvidexTerminalMonitor : IMonitor, IDisposable
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(RenvidexTerminalMonitor));
        /// <summary>
        /// Static, so a Stop on any instance ends the polling loop of every instance in the
        /// process; a new stream built by Start clears it.
        /// </summary>
        static bool _isRequestingStop = false;

        public string Name { get; }
        /// <summary>
        /// Built once by Start and never cleared, so every later Start returns false.
        /// </summary>
        private IObservable<IMonitorEvent> events;
        public IObservable<IMonitorEvent> Events => events;
        
        /// <summary>
        /// Static: pausing one instance pauses every instance in the process.
        /// </summary>
        private static bool _locked = false;
        
        private KioskStatusWsClient _wsClient;

        private long _interval;
        /// <summary>
        /// The previous answer. It is null after a start, a failed call, a null answer or Reset.
        /// </summary>
        private TerminalStatus _currentStatus;
        private RenvidexWSClientConfiguration _clientConfiguration;
        private Action RequestUpdateFunc;
        private TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);
        /// <summary>
        /// Static: set by whichever loop is running, and waited on by Stop of any instance.
        /// </summary>
        private static bool _isRunning = false;

        public long Interval
        {
            get { return _interval; }
        }

        private string startedString = "started";

        public RenvidexTerminalMonitor(RenvidexWSClientConfiguration clientConfiguration, long interval, string name = "")
        {
            _interval = interval;
            _clientConfiguration = clientConfiguration;
            Name = name;
        }

        public Task Start()
        {
            if (events == null)
            {
                _isRequestingStop = false;
                events = Observable.Create<IMonitorEvent>(async observer =>
                {
                    Log.Info($"RenvidexTerminalMonitor {startedString}.");
                    startedString = "restarted";
                    _isRunning = true;
                    while (!_isRequestingStop)
                    {
                        // The first poll happens one interval after subscription.
                        await Task.Delay(TimeSpan.FromMilliseconds((double) _interval));
                        // While paused no status is read and no heartbeat is sent.
                        while (_locked && !_isRequestingStop)
                            await Task.Delay(TimeSpan.FromMilliseconds((double) _interval));
                        try
                        {
                            TerminalStatus terminalStatus = GetTerminalStatus();

                            // A null answer sends only the running state. Storing it below makes
                            // the next non-null answer count as new.
                            if (terminalStatus != null)
                            {
                                if (_currentStatus == null ||
                                    StatusChanged(terminalStatus, _currentStatus))
                                {
                                    Log.Debug("Terminal status changed");

                                    // The source name embeds the vendor, so a vendor V gives
                                    // TerminalV and a null vendor gives just Terminal.
                                    observer.OnNext(
                                        new MonitorEvent(nameof(RenvidexTerminalMonitor), $"Terminal{terminalStatus.Vendor}",
                                            new MonitorEvent.Terminal.Offline(terminalStatus.Offline),
                                            new MonitorEvent.Terminal.FatalError(terminalStatus.FatalError),
                                            new MonitorEvent.Terminal.CardInserted(terminalStatus.CardInserted),
                                            new MonitorEvent.Terminal.ServerConnection(terminalStatus.ServerConnection
                                                .ToString()),
                                            new MonitorEvent.Terminal.Vendor(terminalStatus.Vendor)));
                                    // Reached only when something changed, so a fatal error that
                                    // stays unchanged requests an update once rather than on every
                                    // poll.
                                    if (_currentStatus == null || terminalStatus.FatalError)
                                    {
                                        RequestUpdateFunc();
                                    }
                                }
                            }
                            observer.OnNext(new MonitorEvent("RenvidexMonitor", Name, new MonitorEvent.RenvidexState("running")));
                            _currentStatus = terminalStatus;
                        }
                        catch (FaultException faultException)
                        {
                            // A service fault keeps the previous status and sends no offline
                            // event; the finally block still sends the heartbeat.
                            Log.Error("GetLastKnownTerminalStatus faulted on kiosk: " + faultException.ToString());
                        }
                        catch (Exception)
                        {
                            Log.Debug("Could not contact RENVIDEX. Please check that RENVIDEX is running.");

                            // Named after the last known vendor, or TerminalUNKNOWN when none is
                            // known, so it matches the name used by that terminal's normal events.
                            observer.OnNext(new MonitorEvent(nameof(RenvidexTerminalMonitor), $"Terminal{_currentStatus?.Vendor ?? "UNKNOWN"}",
                                new MonitorEvent.Terminal.Offline(true),
                                new MonitorEvent.Terminal.FatalError(true),
                                new MonitorEvent.Terminal.CardInserted(false),
                                new MonitorEvent.Terminal.ServerConnection(ConnectionStatus.OFFLINE.ToString()),
                                new MonitorEvent.Terminal.Vendor(null)));
                            observer.OnNext(new MonitorEvent("RenvidexMonitor", Name, new MonitorEvent.RenvidexState("stopped")));
                            // Cleared so the next answer is sent in full and calls
                            // RequestUpdateFunc.
                            _currentStatus = null;
                        }
                        finally
                        {
                            // Sent after every poll attempt, successful or not.
                            observer.OnNext(new MonitorEvent(nameof(RenvidexTerminalMonitor), Name, new MonitorEvent.Heartbeat(Name)));
                        }
                    }
                    // Reached only after a stop request; clearing the flag releases a waiting
                    // Stop.
                    _isRunning = false;
                }).Retry();

                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }

        private TerminalStatus GetTerminalStatus()
        {
            // The client is created on first use and reused afterwards.
            if (_wsClient == null)
                SetupWsClients();
            Log.Debug("Getting terminal status");
            var terminalStatus = _wsClient.GetLastKnownTerminalStatus();
            Log.Debug("Got terminal answer from renvidex: " + JsonConvert.SerializeObject(terminalStatus, Formatting.Indented));
            
            return terminalStatus;
        }

        /// <summary>
        /// Returns true when any of the five published fields differ. A null vendor compares equal
        /// only to another null vendor.
        /// </summary>
        private static bool StatusChanged(TerminalStatus status, TerminalStatus currentStatus)
        {
            if (status.Offline.Equals(currentStatus.Offline) == true)
                if (status.FatalError.Equals(currentStatus.FatalError) == true)
                    if (status.CardInserted.Equals(currentStatus.CardInserted) == true)
                        if (status.ServerConnection.Equals(currentStatus.ServerConnection) == true)
                            if (object.Equals(status.Vendor, currentStatus.Vendor) == true)
                                return false;
            
            return true;
        }

        private void SetupWsClients()
        {
            try
            {
                _wsClient = CreateKioskStatusWsClient(_clientConfiguration.ServerAddress, _clientConfiguration.ServerPort,
                    _clientConfiguration.Timeout);

                Log.Info($"RenvidexTerminalMonitor Connected to WS at: {_wsClient.Endpoint.Address.ToString()}");
            }
            catch (Exception ex)
            {
                Log.Error(
                    $"RenvidexTerminalMonitor Failed to create WS client for {_clientConfiguration.ServerAddress}:{_clientConfiguration.ServerPort}",
                    ex);
                // Rethrown, so _wsClient stays null and the next poll retries creating the client.
                throw;
            }
        }

        public Task Pause()
        {
            _locked = true;
            Log.Info("RenvidexTerminalMonitor paused.");
            return Task.FromResult(true);
        }

        public Task Resume()
        {
            _locked = false;
            Log.Info("RenvidexTerminalMonitor resumed.");
            return Task.FromResult(true);
        }

        public void Dispose()
        {
            // Does nothing to the client if no poll ever created it.
            _wsClient?.Close();
            
            Log.Debug("RenvidexTerminalMonitor disposed.");
        }

        public Task Stop()
        {
            Log.Info("RenvidexTerminalMonitor stopping...");
            _isRequestingStop = true;
            // Blocks the caller in 2-second steps until the loop has exited; it returns at once if
            // no loop is running.
            while (_isRunning)
            {
                Task.Delay(TimeSpan.FromSeconds(2)).Wait();
            }
            Log.Info("RenvidexTerminalMonitor stopped.");
            
            return Task.FromResult(true);
        }

        private KioskStatusWsClient CreateKioskStatusWsClient(string serverAddress, int serverPort, TimeSpan timeout)
        {
            BasicHttpBinding spiContractBinding = new BasicHttpBinding();
            EndpointAddress endpointAddress = new EndpointAddress(string.Format("http://{0}:{1}/KioskWebService/StatusWeb/",
                serverAddress, serverPort));
            KioskStatusWsClient rattaApiSpiClient = new KioskStatusWsClient(spiContractBinding, endpointAddress);

            // Only an exactly zero configured timeout falls back to 2 minutes 10 seconds.
            if (timeout.Equals(new TimeSpan(0, 0, 0)))
            {
                timeout = _defaultTimeout;
            }

            rattaApiSpiClient.Open();
            rattaApiSpiClient.InnerChannel.OperationTimeout = timeout;
            return rattaApiSpiClient;
        }

        public void SetRequestUpdateFunc(Action requestUpdate)
        {
            RequestUpdateFunc = requestUpdate;
        }
        
        public Task Reset()
        {
            // The next non-null answer will be sent in full and will call RequestUpdateFunc.
            _currentStatus = null;
            Log.Info($"{GetType().Name} reset.");

            return Task.FromResult(true);
        }
    }
}

/*
 * Polls a West Pay terminal for its status on a fixed interval and publishes the results as
 * monitor events through a retrying observable. Start builds the observable once, and each
 * subscriber runs its own loop. The loop calls getTerminalStatus, compares the result with the
 * last stored status through StatusChanged, and emits a status event on the first result or on any
 * change. If a poll throws, the loop emits a fixed offline/fatal event and clears the stored
 * status. Every pass ends with a heartbeat. Pause and Resume toggle a static flag that holds the
 * wait between polls, and Stop sets a static flag and blocks until the loop exits.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Monitors;
using TORMEVEL.Integrations.WestPay.Protocols;
using TORMEVEL.Integrations.WestPay.Protocols.Epas;
using TORMEVEL.Integrations.WestPay.Protocols.Epas.Messaging;
using TORMEVEL.Monitor;
using MonitorEventBase = TORMEVEL.Contracts.Monitors.MonitorEvent.MonitorEventBase;
using Terminal = TORMEVEL.Contracts.Monitors.MonitorEvent.Terminal;
using Heartbeat = TORMEVEL.Contracts.Monitors.MonitorEvent.Heartbeat;

// ReSharper disable once CheckNamespace
namespace TORMEVEL.Integrations.WestPay
{
    public class WestPayTerminalMonitor : IMonitor
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WestPayTerminalMonitor));

        private IObservable<IMonitorEvent> events;
        public string Name { get; }
        /// <summary>
        /// Static, so Pause or Resume on any instance holds or releases the wait loop of every
        /// running monitor.
        /// </summary>
        private static bool _locked;
        private DesiredWestPaySettings _westPaySettings;
        private TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);
        /// <summary>
        /// The first loop start logs "started"; any later run, such as a Retry resubscription, logs
        /// "restarted".
        /// </summary>
        private string _startedString = "started";
        /// <summary>
        /// Copy of the last reported status. Null means nothing has been reported yet or the last
        /// poll threw, and that forces the next non-null status to be emitted.
        /// </summary>
        private TerminalStatus _currentStatus = null;
        private TerminalStatus status;
        private readonly DesiredKioskSettings _desiredKioskSettings;

        private Action RequestUpdateFunc;
        public IObservable<IMonitorEvent> Events => events;
        /// <summary>
        /// Milliseconds, since the loop passes it to TimeSpan.FromMilliseconds between polls.
        /// </summary>
        public long Interval => _westPaySettings.TerminalMonitorInterval;
        private WestTerminalClient _client;
        private WestPaymentTerminal _terminal;
        private WestPaymentTerminalConfiguration _terminalConfiguration;

        /// <summary>
        /// Both flags are static and shared by all instances. _isRunning is true from the loop's
        /// start until it sees the stop request, and Stop waits on it.
        /// </summary>
        private static bool _isRequestingStop = false;
        private static bool _isRunning;



        public WestPayTerminalMonitor(DesiredWestPaySettings westPaySettings, DesiredKioskSettings desiredKioskSettings, string name = "")
        {
            _westPaySettings = westPaySettings;
            _desiredKioskSettings = desiredKioskSettings;
            Name = name;

            
            // CultureCode is passed exactly as configured, whereas WestPaymentHandler reduces it
            // to a two-letter language name. A null CardIssuerMapping gives the mapper a null
            // list.
            _terminalConfiguration = new WestPaymentTerminalConfiguration()
            {
                TerminalAddress = _westPaySettings.TerminalAddress,
                Currency = _desiredKioskSettings.Currency,
                CultureCode = _desiredKioskSettings.CultureCode,
                OverrideTransactionTimestamp = _westPaySettings.OverrideTransactionTimestamp,
                Ppl = _westPaySettings.Ppl,
                Spdh = _westPaySettings.Spdh,
                Tid = _westPaySettings.Tid,
                CardIssuerMapper = new CardIssuerMapper(_westPaySettings.CardIssuerMapping?.Select(a => new RegexMapping(a.From, a.To)).ToList())
            };
        }


        /// <summary>
        /// Returns a false result if the observable already exists. The observable is cold, so no
        /// polling happens until something subscribes.
        /// </summary>
        public Task Start()
        {
            if (events == null)
            {
                // The flag is static, so it is cleared here in case Stop was called earlier on
                // this or any other instance.
                _isRequestingStop = false;

                // Retry resubscribes if the async delegate faults, which starts a fresh loop with
                // the same shared state.
                events = Observable.Create<IMonitorEvent>(async observer =>
                    {
                        Log.Info($"{nameof(WestPayTerminalMonitor)} " + _startedString + ".");
                        _startedString = "restarted";
                        _isRunning = true;

                        while (!_isRequestingStop)
                        {
                            try
                            {
                                Log.Debug("WestPayTerminalMonitor trying to get status from terminal.");

                                // The first call also creates the client and terminal.
                                status = await getTerminalStatus();

                                Log.Debug("WestPayTerminalMonitor received status from terminal. Status: " + (status != null ? JsonConvert.SerializeObject(status) : "null"));

                                Log.Debug("Current status: " + (_currentStatus != null ? JsonConvert.SerializeObject(_currentStatus) : "null"));
                                // StatusChanged is evaluated here only for logging and is
                                // evaluated again below for the decision.
                                Log.Debug("StatusChanged: " + StatusChanged(status, _currentStatus));



                                // A null status emits no status event and leaves _currentStatus
                                // unchanged; only the heartbeat goes out.
                                if (status != null)
                                {
                                    // Example: the first poll with _currentStatus null emits an
                                    // event. A later poll where Offline goes from false to true
                                    // emits one. An identical poll emits none.
                                    if (_currentStatus == null || StatusChanged(status, _currentStatus))
                                    {
                                        Log.Debug("Terminal status changed");
                                        observer.OnNext(new MonitorEvent(nameof(WestPayTerminalMonitor), Name, new MonitorEventBase[]
                                        {
                                        new Terminal.Offline(status.Offline),
                                        new Terminal.FatalError(status.FatalError),
                                        new Terminal.CardInserted(status.CardInserted),
                                        new Terminal.ServerConnection(status.ServerConnection.ToString()),
                                        new Terminal.Vendor(status.Vendor)
                                        }));
                                    }

                                    // Values are copied field by field into this monitor's own
                                    // object, so the next comparison is against what was last
                                    // reported.
                                    if (_currentStatus == null)
                                        _currentStatus = new TerminalStatus();


                                    _currentStatus.Offline = status.Offline;
                                    _currentStatus.FatalError = status.FatalError;
                                    _currentStatus.CardInserted = status.CardInserted;
                                    _currentStatus.ServerConnection = status.ServerConnection;
                                    _currentStatus.Vendor = status.Vendor;
                                }

                            }
                            catch (Exception x)
                            {
                                Log.Error("Exception caught: " + x);

                                // Any exception from the poll or from the observer is reported as
                                // offline, fatal error, no card, connection "OFFLINE", vendor
                                // "West".
                                observer.OnNext(new MonitorEvent(nameof(WestPayTerminalMonitor), Name, new MonitorEventBase[]
                                {
                                    new Terminal.Offline(true),
                                    new Terminal.FatalError(true),
                                    new Terminal.CardInserted(false),
                                    new Terminal.ServerConnection("OFFLINE"),
                                    new Terminal.Vendor("West")
                                }));

                                // Clearing this ensures the next successful poll is emitted, even
                                // if it equals the status seen before the failure.
                                _currentStatus = null;
                            }
                            finally
                            {
                                // Sent on every pass, whether the poll succeeded, returned null or
                                // threw.
                                observer.OnNext(new MonitorEvent(nameof(WestPayTerminalMonitor), Name, new MonitorEventBase[]
                                {
                                    new Heartbeat(Name)
                                }));
                            }

                            // Waits at least one interval and keeps waiting one interval at a time
                            // while paused. The stop flag is only checked after the pause ends.
                            do
                            {
                                await Task.Delay(TimeSpan.FromMilliseconds(_westPaySettings.TerminalMonitorInterval));
                            } while (_locked);
                        }

                        // Reached only after a stop request, and it lets a blocked Stop call
                        // return.
                        _isRunning = false;
                    }
                ).Retry();

                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// Creates the message factory, client and terminal once, then reuses them for every poll.
        /// The poll timeout comes from the settings.
        /// </summary>
        private async Task<TerminalStatus> getTerminalStatus()
        {
            if (_client == null)
            {
                var messageFactory = new EpasMessageFactory(_terminalConfiguration.Tid, Environment.MachineName);
                _client = new WestTerminalClient(messageFactory, _terminalConfiguration);
                _terminal = new WestPaymentTerminal(_client, messageFactory, _terminalConfiguration);
            }

            return await _terminal.UpdateStatusAsync(_westPaySettings.TerminalMonitorTimeout);
        }

        /// <summary>
        /// Two nulls count as unchanged and a single null counts as changed. Otherwise the five
        /// reported fields are compared with Equals.
        /// </summary>
        private static bool StatusChanged(TerminalStatus status, TerminalStatus currentStatus)
        {
            if (status == null && currentStatus == null)
                return false;
            if (status == null && currentStatus != null)
                return true;
            if (currentStatus == null && status != null)
                return true;

            if (status.Offline.Equals(currentStatus.Offline) &&
                status.FatalError.Equals(currentStatus.FatalError) &&
                status.CardInserted.Equals(currentStatus.CardInserted) &&
                status.ServerConnection.Equals(currentStatus.ServerConnection) &&
                status.Vendor.Equals(currentStatus.Vendor))
                return false;

            return true;
        }

        /// <summary>
        /// Does not interrupt a poll in progress; it only takes effect at the wait after the poll.
        /// </summary>
        public Task Pause()
        {
            _locked = true;
            Log.Info($"{nameof(WestPayTerminalMonitor)} paused.");
            return Task.FromResult(true);
        }

        public Task Resume()
        {
            _locked = false;
            Log.Info($"{nameof(WestPayTerminalMonitor)} resumed.");
            return Task.FromResult(true);
        }

        public void Dispose()
        {
            // Ends the terminal client's background loops and its connection.
            _terminal?.Close();
            Log.Debug($"{nameof(WestPayTerminalMonitor)} disposed.");
        }

        /// <summary>
        /// Blocks the calling thread and rechecks _isRunning every two seconds. A running loop sees
        /// the flag only after its current poll, its interval and any pause, so Stop can take that
        /// long to return.
        /// </summary>
        public Task Stop()
        {
            Log.Info($"{nameof(WestPayTerminalMonitor)} stopping...");

            _isRequestingStop = true;

            while (_isRunning) Task.Delay(TimeSpan.FromSeconds(2)).Wait();

            Log.Info($"{nameof(WestPayTerminalMonitor)} stopped.");

            return Task.FromResult(true);
        }

        public void SetRequestUpdateFunc(Action requestUpdate)
        {
            RequestUpdateFunc = requestUpdate;
        }

        public Task Reset()
        {
            Log.Info(GetType().Name + " reset.");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Null until the first poll has created the terminal.
        /// </summary>
        public WestPaymentTerminal getCurrentWestTerminal()
        {
            return _terminal;
        }
    }
}

/*
 * Polls the kiosk status service for touch display status and publishes monitor events. Each pass
 * first waits Interval, then waits further while paused, then fetches the status synchronously.
 * The touch display message and state are emitted only when they differ from the last status seen,
 * and the first status or an ERROR state invokes the callback supplied through
 * SetRequestUpdateFunc. A failed pass reports ERROR and RENVIDEX stopped, and clears the
 * remembered status. Every pass ends with a heartbeat.
 */
using TORMEVEL.Contracts.Monitors;
using TORMEVEL.Integrations.RENVIDEX.wsStatusWeb;
using TORMEVEL.Monitor;
using log4net;
using Newtonsoft.Json;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace TORMEVEL.Integrations.RENVIDEX
{
    /// <summary>
    /// Polls the kiosk status service every Interval ms and emits touch-display events, a RENVIDEX
    /// running/stopped state and a heartbeat on every pass, including passes that fail.
    /// </summary>
    public class RenvidexTouchDisplayMonitor : IMonitor
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RenvidexTouchDisplayMonitor));
        private TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);
        public string Name { get; }
        /// <summary>
        /// The first subscription logs "started"; later ones, such as a Retry resubscription, log
        /// "restarted".
        /// </summary>
        private string startedString = "started";
        /// <summary>
        /// Null until Start builds it. Start returns false on any later call.
        /// </summary>
        private IObservable<IMonitorEvent> events;
        public IObservable<IMonitorEvent> Events => events;

        /// <summary>
        /// These flags are static, so Pause, Resume and Stop on any instance affect every
        /// RenvidexTouchDisplayMonitor in the process.
        /// </summary>
        private static bool _locked;
        private static bool _isRequestingStop = false;
        private static bool _isRunning;
        
        /// <summary>
        /// Created lazily by the first status poll.
        /// </summary>
        private KioskStatusWsClient _wsClient;

        private long _interval;
        public long Interval => _interval;

        /// <summary>
        /// The last status seen. A null value (before any poll, after Reset or after a failed pass)
        /// makes the next status count as new, so it is emitted and an update is requested.
        /// </summary>
        private MonitorStatus _currentStatus;

        private RenvidexWSClientConfiguration _clientConfiguration;

        /// <summary>
        /// Supplied by SetRequestUpdateFunc. It is invoked inside the try block, so if it throws,
        /// that pass is handled as a failure.
        /// </summary>
        private Action RequestUpdateFunc;

        public RenvidexTouchDisplayMonitor(RenvidexWSClientConfiguration clientConfiguration, long interval, string name = "")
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
                events = Observable
                    .Create<IMonitorEvent>(async (observer) =>
                    {
                        Log.Info($"{nameof(RenvidexTouchDisplayMonitor)} {startedString}.");
                        startedString = "restarted";
                        _isRunning = true;
                        while (!_isRequestingStop)
                        {
                            // The delay comes first, so the first poll and the first event arrive
                            // one Interval after subscription.
                            await Task.Delay(TimeSpan.FromMilliseconds(_interval));

                            while (_locked && !_isRequestingStop)
                            {
                                await Task.Delay(TimeSpan.FromMilliseconds(_interval));
                            }

                            try
                            {
                                var status = GetTouchDisplayStatus();

                                if (status != null)
                                {
                                    // Suppresses duplicate events while the message and state stay
                                    // the same from one pass to the next.
                                    if (_currentStatus == null || statusChanged(status, _currentStatus))
                                    {
                                        observer.OnNext(new MonitorEvent(nameof(RenvidexTouchDisplayMonitor), Name,
                                            new MonitorEvent.TouchDisplay.Msg(status.Msg),
                                            new MonitorEvent.TouchDisplay.State(status.State.ToString())));

                                        // An update is requested when the first status arrives and
                                        // every time a changed status is in the ERROR state.
                                        if(_currentStatus == null || status.State.Equals(MonitorState.ERROR))
                                        {
                                            RequestUpdateFunc();
                                        }
                                    }
                                }
                                // Emitted on every successful pass, even when no status came back.
                                // The event's source name is that of RenvidexMonitor.
                                observer.OnNext(new MonitorEvent(nameof(RenvidexMonitor), Name, new MonitorEvent.RenvidexState("running")));

                                // A null status is stored too, so the next non-null status is
                                // treated as the first one.
                                _currentStatus = status;
                            }
                            catch (FaultException e)
                            {
                                Log.Error($"GetLastKnownStatus faulted on kiosk with message: {e.Message}");
                            }
                            catch (Exception)
                            {
                                Log.Debug("Could not contact RENVIDEX. Please check that RENVIDEX is running.");

                                // Any non-fault failure is reported as a display ERROR with an
                                // empty message and RENVIDEX stopped.
                                observer.OnNext(new MonitorEvent(nameof(RenvidexTouchDisplayMonitor), Name, new MonitorEvent.TouchDisplay.Msg(""), new MonitorEvent.TouchDisplay.State(MonitorState.ERROR.ToString())));
                                observer.OnNext(new MonitorEvent(nameof(RenvidexMonitor), Name, new MonitorEvent.RenvidexState("stopped")));

                                // Clearing the status makes the next successful pass emit the
                                // display status again and request an update.
                                _currentStatus = null;
                            }
                            finally
                            {
                                // Inform that monitor is still alive and checking RENVIDEX
                                observer.OnNext(new MonitorEvent(nameof(RenvidexTouchDisplayMonitor), Name, new MonitorEvent.Heartbeat(Name)));
                            }
                        }
                        _isRunning = false;
                    })
                    .Retry();
                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// Makes a blocking web service call on the loop's thread and returns only the
        /// MonitorStatus part of the reply.
        /// </summary>
        private MonitorStatus GetTouchDisplayStatus()
        {
            if (_wsClient == null)
            {
                SetupWsClients();
            }

            Log.Debug("Getting touch display status");
            MonitorStatus result =  _wsClient.GetLastKnownStatus().MonitorStatus;

            // Serializes the whole status to indented JSON for the debug log.
            Log.Debug($"Got touch display answer from renvidex: {JsonConvert.SerializeObject(result, Formatting.Indented)}");

            return result;
        }

        /// <summary>
        /// Returns true if either the message or the state differs. For example, "ok"/OK against
        /// "ok"/ERROR gives true, an identical message and state gives false, and any difference in
        /// message gives true.
        /// </summary>
        private bool statusChanged(MonitorStatus status, MonitorStatus currentStatus)
        {
            if(status.Msg.Equals(currentStatus.Msg))
            {
                return !status.State.Equals(currentStatus.State);
            }

            return true;
        }

        /// <summary>
        /// Logs and rethrows, so the pass that triggered the setup reports ERROR and stopped.
        /// </summary>
        private void SetupWsClients()
        {
            try
            {
                _wsClient = CreateKioskStatusWsClient(_clientConfiguration.ServerAddress,
                    _clientConfiguration.ServerPort, _clientConfiguration.Timeout);
                Log.Info($"{nameof(RenvidexTouchDisplayMonitor)} Connected to WS at: {_wsClient.Endpoint.Address}");
            }
            catch (Exception e)
            {
                Log.Error(
                    $"{nameof(RenvidexTouchDisplayMonitor)} Failed to create WS client for {_clientConfiguration.ServerAddress}:{_clientConfiguration.ServerPort}",
                    e);
                throw;
            }
        }

        public Task Pause()
        {
            // Static, so this pauses every instance; the loop checks the flag only after each
            // Interval delay.
            _locked = true;
            Log.Info($"{nameof(RenvidexTouchDisplayMonitor)} paused.");
            return Task.FromResult(true);
        }

        public Task Resume()
        {
            _locked = false;
            Log.Info($"{nameof(RenvidexTouchDisplayMonitor)} resumed.");
            return Task.FromResult(true);
        }

        public void Dispose()
        {
            // Does nothing to the client if no poll pass has created it yet.
            _wsClient?.Close();
            Log.Debug($"{nameof(RenvidexTouchDisplayMonitor)} disposed.");
        }

        public Task Stop()
        {
            Log.Info($"{nameof(RenvidexTouchDisplayMonitor)} stopping...");
            _isRequestingStop = true;
            // Blocks the caller, checking every two seconds, until the loop clears _isRunning.
            while (_isRunning)
            {
                Task.Delay(TimeSpan.FromSeconds(2)).Wait();
            }
            Log.Info($"{nameof(RenvidexTouchDisplayMonitor)} stopped.");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Builds a BasicHttpBinding client for the status endpoint. A zero timeout is replaced by
        /// the default of two minutes ten seconds, and the channel is opened before its
        /// OperationTimeout is set.
        /// </summary>
        private KioskStatusWsClient CreateKioskStatusWsClient(string serverAddress, int serverPort, TimeSpan timeout)
        {
            BasicHttpBinding basicHttpBinding = new BasicHttpBinding();
            EndpointAddress endpointAddress = new EndpointAddress($"http://{serverAddress}:{serverPort}/KioskWebService/StatusWeb/");
            KioskStatusWsClient kioskStatusWsClient = new KioskStatusWsClient(basicHttpBinding, endpointAddress);

            if (timeout.Equals(new TimeSpan(0, 0, 0)))
            {
                timeout = _defaultTimeout;
            }

            kioskStatusWsClient.Open();
            kioskStatusWsClient.InnerChannel.OperationTimeout = timeout;
            return kioskStatusWsClient;
        }

        public void SetRequestUpdateFunc(Action requestUpdate)
        {
            // Replaces any earlier callback. The loop reads the field on each pass.
            RequestUpdateFunc = requestUpdate;
        }

        public Task Reset()
        {
            // Makes the next status poll count as new, so it is emitted and an update is
            // requested.
            _currentStatus = null;
            Log.Info($"{GetType().Name} reset.");
            return Task.FromResult(true);
        }
    }
}

/*
 * Polls a Planet terminal at a fixed interval and publishes monitor events: an online/offline
 * status event whenever the computed status changes, and a heartbeat after every poll. The polling
 * loop lives inside a lazily built observable, so it runs for each subscriber, not when Start is
 * called. The pause, stop and running flags are static and shared by every monitor instance, and
 * Stop blocks until the loop reports it has exited. The terminal model setting selects the status
 * check used on each poll.
 */
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Monitors;
using static TORMEVEL.Contracts.Monitors.MonitorEvent;
using static TORMEVEL.Contracts.Monitors.MonitorEvent.Terminal;
using TORMEVEL.Integrations.Planet.ThreeCXml.Messages;
using TORMEVEL.Monitor;
using TORMEVEL.TransactionConnector;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using log4net;
using System.Collections.Concurrent;
using TORMEVEL.Integrations.Planet.ThreeCXml;



namespace TORMEVEL.Integrations.Planet
{
    public class PlanetTerminalMonitor : IMonitor

    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PlanetTerminalMonitor));
        /// <summary>
        /// Built once by Start and never cleared, so later calls to Start return false without
        /// building a new observable.
        /// </summary>
        private IObservable<IMonitorEvent> events;
        /// <summary>
        /// Static: pausing any monitor instance delays the polling of every instance.
        /// </summary>
        private static bool _locked = false;
        private DesiredPlanetSettings _planetSettings;
        private Action RequestUpdateFunc;
        /// <summary>
        /// Last status seen; null means the next status read is always published. It is reset to
        /// null after an exception so that a recovery is reported.
        /// </summary>
        private string _currentStatus;
        /// <summary>
        /// A two-minute, ten-second span.
        /// </summary>
        private TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);
        private readonly DesiredKioskSettings _desiredKioskSettings;
        private readonly ThreeCXmlHttpClient _client;
        private static bool _isRunning;
        private static bool _isRequestingStop = false;

        public string Name { get; }
        public IObservable<IMonitorEvent> Events => this.events;
        public long Interval => this._planetSettings.TerminalMonitorInterval;
        private string startedString = "started";

        public PlanetTerminalMonitor(DesiredPlanetSettings planetSettings, DesiredKioskSettings desiredKioskSettings,
            string name = "")
        {
            _planetSettings = planetSettings;
            _desiredKioskSettings = desiredKioskSettings;
            Name = name;
            _client = ThreeCXmlHttpClient.GetInstance(_planetSettings.TerminalLocalEndpoint, _planetSettings.TerminalTimeoutInterval);
        }

        public Task Start()
        {
            if (this.events == null)
            {
                _isRequestingStop = false;
                this.events = Observable.Create<IMonitorEvent>(async observer =>
                {
                    Log.Info($"PlanetTerminalMonitor {startedString}.");
                    // The first subscription logs "started" and any later one, including a Retry
                    // resubscription, logs "restarted".
                    startedString = "restarted";
                    _isRunning = true;
                    while (!_isRequestingStop)
                    {
                        try
                        {
                            var now = DateTime.UtcNow;
                            // The sequence number is the UTC time to the second, such as
                            // 20240102030405, and the reference is the last six digits of the
                            // current tick count.
                            string sequenceNumber = now.ToString("yyyyMMddHHmmss");
                            var timestampTicks = now.Ticks.ToString();
                            var transRefNum = timestampTicks.Substring(timestampTicks.Length - 6);
                            string currentStatus = "";

                            // A null model throws here and is reported as offline by the catch
                            // block. An unknown model leaves the status as an empty string, which
                            // is published as online.
                            switch (this._planetSettings.TerminalModel.ToLower())
                            {
                                case "p400":
                                    currentStatus = await checkP400TerminalStatus(transRefNum, sequenceNumber);
                                    break;
                                case "a35":
                                    // The A35 check receives the tick-derived reference as its
                                    // sequence number; the timestamp string is not used on this
                                    // path.
                                    currentStatus = await checkA35TerminalStatus(transRefNum);
                                    break;
                                default:
                                    break;
                            }

                            if (currentStatus != null)
                            {
                                // Only "NOK" maps to offline, fatal error and an OFFLINE
                                // connection, and any other string maps to online. For example,
                                // the sequence OK, OK, NOK publishes two status events.
                                if (_currentStatus == null || StatusChanged(currentStatus, _currentStatus))
                                {
                                    Log.Debug($"Terminal status changed");
                                    observer.OnNext(new MonitorEvent("PlanetTerminalMonitor", this.Name,
                                        new Offline(currentStatus.Equals("NOK")),
                                        new FatalError(currentStatus.Equals("NOK")),
                                        new ServerConnection(currentStatus.Equals("NOK")?"OFFLINE":"ONLINE"),
                                        new Vendor("Planet")
                                    ));
                                }
                            }

                            // A null status leaves nothing published and clears the stored status,
                            // so the next non-null status is published.
                            _currentStatus = currentStatus;
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"Exception caught: " + ex.ToString());
                            observer.OnNext(new MonitorEvent("PlanetTerminalMonitor", this.Name,
                                new Offline(true),
                                new FatalError(true),
                                new ServerConnection("OFFLINE"),
                                new Vendor("Planet")
                            ));
                            _currentStatus = null;
                        }
                        finally
                        {
                            // Sent on every pass, successful or not, so subscribers can detect a
                            // stalled loop.
                            observer.OnNext(new MonitorEvent("PlanetTerminalMonitor", this.Name,
                                new Heartbeat(this.Name)));
                        }

                        // Waits at least one interval. While paused, it keeps waiting in steps of
                        // one interval until resumed or stopped.
                        do
                        {
                            await Task.Delay(TimeSpan.FromMilliseconds(_planetSettings.TerminalMonitorInterval));
                        } while (_locked && !_isRequestingStop);
                    }

                    _isRunning = false;
                }).Retry();

                return Task.FromResult(true);
            }
            else
            {
                return Task.FromResult(false);
            }
        }
        private static bool StatusChanged(string status, string currentStatus)
        {
            return !status.Equals(currentStatus);
        }

        public Task Pause()
        {
            _locked = true;
            Log.Info($"PlanetTerminalMonitor paused.");
            return Task.FromResult(true);
        }

        public Task Resume()
        {
            _locked = false;
            Log.Info($"PlanetTerminalMonitor resumed.");
            return Task.FromResult(true);
        }

        public void Dispose()
        {
            Log.Debug($"PlanetTerminalMonitor disposed.");
        }

        public void SetRequestUpdateFunc(Action requestUpdate)
        {
            RequestUpdateFunc = requestUpdate;
        }

        public Task Reset()
        {
            Log.Info($"{this.GetType().Name} reset.");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Blocks the calling thread, checking every two seconds until the loop has left. It
        /// returns at once if no loop is running. Stop does not clear the stop flag or the
        /// observable.
        /// </summary>
        public Task Stop()
        {
            Log.Info($"PlanetTerminalMonitor stopping...");
            _isRequestingStop = true;
            while (_isRunning)
            {
                Task.Delay(TimeSpan.FromSeconds(2)).Wait();
            }
            Log.Info($"PlanetTerminalMonitor stopped.");
            return Task.FromResult(true);
        }

        private async Task<string> checkP400TerminalStatus(string transRefNum, string sequenceNumber)
        {
            EftTerminalStatusRequest request = new EftTerminalStatusRequest(transRefNum, null, sequenceNumber);
            request.StatusType = StatusTypeEnum.TerminalPowerStatus;
            request.EmvTerminalId = _planetSettings.TerminalId;
            request.TimeStamp = DateTime.Now;
            EftTerminalStatusResponse response = await _client.Send<EftTerminalStatusResponse>(request);

            if (response == null) { throw new PlanetPaymentHandlerException("EftTerminalStatusResponse is null"); }

            var jsonResponse = JsonConvert.SerializeObject(response);
            Log.Debug("Planet EftTerminalStatusResponse Response: " + jsonResponse);
            var status = "";
            // Status code 301 is the only one treated as NOK; every other code, including a
            // missing one, counts as OK.
            if (response.StatusCode == "301")
            {
                status = "NOK";
            }
            else
            {
                status = "OK";
            }
            return status;
        }

        private async Task<string> checkA35TerminalStatus(string sequenceNumber)
        {
            CheckStatusRequest request = new CheckStatusRequest();
            request.TimeStamp = DateTime.Now;
            request.SequenceNumber = sequenceNumber;
            request.RequesterLocationId = _planetSettings.RequesterLocationId;
            CheckStatusResponse response = await _client.Send<CheckStatusResponse>(request);

            if (response == null) { throw new PlanetPaymentHandlerException("CheckStatusResponse is null"); }

            var jsonResponse = JsonConvert.SerializeObject(response);
            Log.Debug("Planet CheckStatusResponse Response: " + jsonResponse);
            var status = "";
            // OK requires both result A and status 1; anything else, including null values, is
            // NOK.
            if ((response.Result == "A") && (response.Status == "1"))
            {
                status = "OK";
            }
            else
            {
                status = "NOK";
            }
            return status;
        }
    }
}

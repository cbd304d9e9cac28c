/*
 * Publishes periodic heartbeat events and delayed IoT Hub connection status events through an
 * observable that Start builds and that runs only once subscribed. Each subscription registers a
 * status-change handler on the connector. A drop is reported only if the connector is still not
 * Connected after the GoOfflineDelay. A reconnect is reported only if a HelloCloud event is
 * answered by a HelloDevice direct method carrying the same correlation id within the
 * GoOnlineDelay. Reporting a drop starts a blocking ping loop that repeats HelloCloud until the
 * connector is Connected again. Static flags link Pause, Resume and Stop to the heartbeat loop, so
 * Start must come before subscribing to Events.
 */
using TORMEVEL.Contracts.Interfaces;
using TORMEVEL.Contracts.Monitors;
using TORMEVEL.IoTHub;
using log4net;
using System;
using System.Configuration;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TORMEVEL.Monitor
{
    /// <summary>
    /// Monitors the internet connection.
    /// </summary>
    public class ConnectionMonitor : IMonitor, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ConnectionMonitor));
        /// <summary>
        /// Set by Pause and cleared by Resume; while true the loop keeps waiting but emits no
        /// heartbeats. It is static, so it is shared by every instance in the process.
        /// </summary>
        private static bool _locked = false;
        /// <summary>
        /// Stop sets this and Start clears it; the loop reads it only after each interval wait.
        /// </summary>
        private static bool _isRequestingStop = false;
        /// <summary>
        /// True only while a subscription is running the heartbeat loop; Stop polls it until it
        /// turns false.
        /// </summary>
        private static bool _isRunning = false;
        /// <summary>
        /// Set true the first time any status change is handled and never cleared in this class.
        /// </summary>
        public static bool IsActive = false;

        /// <summary>
        /// Milliseconds between heartbeats, passed to Task.Delay on each loop pass.
        /// </summary>
        private long _interval;
        private IIoTHubConnector _connector;
        private Action RequestUpdateFunc;
        /// <summary>
        /// Time of the most recent status change. The delayed checks compare against it so that any
        /// newer change cancels an older pending report.
        /// </summary>
        private DateTimeOffset _lastTimeStatusChanged;
        /// <summary>
        /// Cleared on every status change and set only by a HelloDevice call whose CorrelationId
        /// matches the current Connected change.
        /// </summary>
        private bool _receivedHelloDeviceMessageForGoingOnline;
        private bool _receivedHelloDeviceMessageForPing;
        private TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);

        public string Name { get; } = "";
        public IObservable<IMonitorEvent> Events { get; private set; }
        public long Interval { get { return _interval; } }

        /// <summary>
        /// A null connector means no status handler is registered, so only heartbeats are produced.
        /// </summary>
        public ConnectionMonitor(long interval, string name = "", IIoTHubConnector connector = null, IGuiConnector guiConnector = null)
        {
            _interval = interval;
            Name = name;
            _connector = connector;
        }

        public Task Start()
        {
            // Events is null only before the first Start, so later calls return false and keep the
            // existing observable.
            if (Events == null)
            {
                Log.Info($"ConnectionMonitor started with interval {_interval} ms.");
                _isRequestingStop = false;
                // Observable.Create runs this lambda once per subscription, so nothing runs before
                // Subscribe, and each subscriber gets its own loop and status handler.
                Events = Observable.Create<IMonitorEvent>(async (observer) =>
                {
                    _isRunning= true;
                    if (_connector != null) 
                    {
                        
                        Action<IoTHubConnectorStatus> handler = (status) =>
                        {
                            IsActive = true;
                            Log.Info($"IoTHubConnector changed status to: {status}");
                            // Stamping the time here lets a later change make an earlier pending
                            // delay fail its elapsed-time check.
                            _lastTimeStatusChanged = DateTimeOffset.UtcNow;
                            _receivedHelloDeviceMessageForGoingOnline = false;
                            // Delays come from appSettings in whole minutes, with defaults of 1
                            // for offline and 2 for online; int.Parse throws on a non-integer
                            // setting.
                            if (!status.Equals(IoTHubConnectorStatus.Connected))
                            {
                                // Wait before sending going offline message, because connection might go up again.
                                TimeSpan delay = TimeSpan.FromMinutes(int.Parse(ConfigurationManager.AppSettings["TORMEVEL.IoTHubConnector.GoOfflineDelay"] ?? "1"));
                                Log.Debug($"Waiting for {delay.Minutes} minutes until sending message that connection is down.");
                                Task.Delay(delay).ContinueWith((t) =>
                                {
                                    // Example with a 1-minute delay: a drop at t=0 and a reconnect
                                    // at t=30s move _lastTimeStatusChanged to t=30s. At t=60s only
                                    // 30 s have elapsed, so no offline event is sent.
                                    if (DateTimeOffset.UtcNow - _lastTimeStatusChanged >= delay && _connector.Status != IoTHubConnectorStatus.Connected)
                                    {
                                        SendMessageAboutConnectionChanged(observer, status);
                                    }
                                    else
                                    {
                                        Log.Debug($"Connection has gone up again during {delay.Minutes} minute wait.");
                                    }
                                });
                            }
                            else
                            {
                                // Wait before sending going online message, because connection might go down again during HelloCloud/HelloDevice sequence.
                                TimeSpan delay = TimeSpan.FromMinutes(int.Parse(ConfigurationManager.AppSettings["TORMEVEL.IoTHubConnector.GoOnlineDelay"] ?? "2"));
                                Log.Debug($"Waiting for {delay.Minutes} minutes until sending message that connection is OK again.");

                                // Send hello cloud
                                string correlationId = Guid.NewGuid().ToString();
                                // The handler captures this change's correlation id, so only a
                                // HelloDevice whose body JSON carries the same CorrelationId sets
                                // the flag. The reply is always 200 with the same body, whether or
                                // not the ids match.
                                _connector.RegisterDeviceMethodHandler("HelloDevice", (payload) =>
                                {
                                    // Handle incoming direct messages
                                    Log.Debug("Received HelloDevice direct method call.");
                                    if (payload != null)
                                    {
                                        // A body of the literal text "null" is skipped before
                                        // deserializing.
                                        if (payload.Body != null && payload.Body != "null")
                                        {
                                            dynamic json = Newtonsoft.Json.JsonConvert.DeserializeObject(payload.Body);
                                            if (json.CorrelationId != null)
                                            {
                                                if (correlationId.Equals((string)json.CorrelationId))
                                                {
                                                    Log.Debug($"Received correct correlationId ({json.CorrelationId}).");
                                                    _receivedHelloDeviceMessageForGoingOnline = true;
                                                }
                                            }
                                        };
                                    }

                                    // Return hello cloud
                                    return Task.FromResult(new Microsoft.Azure.Devices.Client.MethodResponse(Encoding.UTF8.GetBytes("{\"result\":\"Hello cloud!\"}"), 200));
                                });

                                // Send hello cloud event
                                Log.Debug("Sending HelloCloud message with correlationId: " + correlationId);
                                // Sends HelloCloud with the correlation id that the cloud is
                                // expected to echo back in HelloDevice. UserId is the device id
                                // with a "Kiosk-" prefix.
                                _connector.SendEvent(new EventMessage()
                                {
                                    MessageId = "HelloCloud-" + Guid.NewGuid().ToString(),
                                    CorrelationId = correlationId,
                                    Properties = new System.Collections.Generic.Dictionary<string, string>() { { "MessageType", "HelloCloud" } },
                                    UserId = "Kiosk-" + _connector.DeviceId,
                                });

                                // Wait, while making sure that the connection stays up during the hello cloud => hello device process.
                                Task.Delay(delay).ContinueWith((t) =>
                                {
                                    // Both conditions must hold: no further status change for the
                                    // whole delay, and a matching HelloDevice received.
                                    if (DateTimeOffset.UtcNow - _lastTimeStatusChanged >= delay && _receivedHelloDeviceMessageForGoingOnline)
                                    {
                                        SendMessageAboutConnectionChanged(observer, status);
                                    }
                                    else
                                    {
                                        Log.Debug($"Connection has gone down again during {delay.Minutes} minute wait or HelloCloud/HelloDevice did not function.");
                                    }
                                });
                            }
                        };

                        _connector.SetConnectionStatusChangesHandlerFunction(handler);
                    }
                    while (!_isRequestingStop)
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(_interval));
                        if (_locked)
                        {
                            continue;
                        }
                        // One heartbeat per interval, tagged with the monitor's Name.
                        observer.OnNext(new MonitorEvent("ConnectionMonitor", Name, new MonitorEvent.Heartbeat(Name) ));
                    }
                    // Stop waits until this flag turns false. It is set only while a subscription
                    // runs the loop, so a Stop with nothing subscribed returns at once.
                    _isRunning= false;
                });
                // true means the observable was built by this call.
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }

        /// <summary>
        /// Emits a Connection.Status event named after the status. For any status other than
        /// Connected, it then runs the ping loop on the same thread, which stays busy until the
        /// connector reconnects. Exceptions from OnNext or from pinging are logged, not rethrown.
        /// </summary>
        private void SendMessageAboutConnectionChanged(IObserver<MonitorEvent> observer, IoTHubConnectorStatus status)
        {
            // Send out message that connection is up or down.
            try
            {
                observer.OnNext(new MonitorEvent("ConnectionMonitor", "Connection", new MonitorEvent.Connection.Status(status.ToString())));
                if (status != IoTHubConnectorStatus.Connected)
                {
                    StartPinging(observer);
                }
            }
            catch(Exception e)
            {
                Log.Error("Exception caught: " + e);
            }
        }

        /// <summary>
        /// Blocks the calling thread. Each round uses a new correlation id, re-registers
        /// HelloDevice, sends HelloCloud, sleeps for the GoOnlineDelay and then checks the flag.
        /// When the connector reports Connected, the loop ends and Connected is emitted once more.
        /// </summary>
        private void StartPinging(IObserver<MonitorEvent> observer)
        {
            TimeSpan delay = TimeSpan.FromMinutes(int.Parse(ConfigurationManager.AppSettings["TORMEVEL.IoTHubConnector.GoOnlineDelay"] ?? "2"));
            Log.Info($"Start pinging IoTHub to see if the connection is up. Using delay {delay} from config (TORMEVEL.IoTHubConnector.GoOnlineDelay)");
            // Cleared once before the first round, not per round.
            _receivedHelloDeviceMessageForPing = false;
            int count = 1;
            // The status is checked before each round; if it is already Connected, the body never
            // runs and Connected is emitted right away.
            while (_connector.Status != IoTHubConnectorStatus.Connected)
            {
                Log.Debug($"Ping {count} ...");
                count++;
                string correlationId = Guid.NewGuid().ToString();
                _connector.RegisterDeviceMethodHandler("HelloDevice", (payload) =>
                {
                    // Handle incoming direct messages
                    Log.Debug("Received HelloDevice direct method call.");
                    if (payload != null)
                    {
                        if (payload.Body != null && payload.Body != "null")
                        {
                            dynamic json = Newtonsoft.Json.JsonConvert.DeserializeObject(payload.Body);
                            if (json.CorrelationId != null)
                            {
                                if (correlationId.Equals((string)json.CorrelationId))
                                {
                                    Log.Debug($"Received correct correlationId ({json.CorrelationId}).");
                                    _receivedHelloDeviceMessageForPing = true;
                                }
                            }
                        };
                    }

                    // Return hello cloud
                    return Task.FromResult(new Microsoft.Azure.Devices.Client.MethodResponse(Encoding.UTF8.GetBytes("{\"result\":\"Hello cloud!\"}"), 200));
                });
                Log.Debug("Sending HelloCloud message with correlationId: " + correlationId);
                // Send failures are only logged, so the loop keeps retrying on the next round.
                try
                {
                    _connector.SendEvent(new EventMessage()
                    {
                        MessageId = "HelloCloud-" + Guid.NewGuid().ToString(),
                        CorrelationId = correlationId,
                        Properties = new System.Collections.Generic.Dictionary<string, string>() { { "MessageType", "HelloCloud" } },
                        UserId = "Kiosk-" + _connector.DeviceId,
                    });

                }
                catch (Exception e)
                {
                    Log.Error($"Exception: {e}");
                }
                
                // With the default 2-minute setting, this sleeps 120000 ms per round.
                Thread.Sleep((int)delay.TotalMilliseconds);
                if (_receivedHelloDeviceMessageForPing)
                {
                    // This emits Connected but does not end the loop; only the connector's own
                    // status ends it.
                    SendMessageAboutConnectionChanged(observer, IoTHubConnectorStatus.Connected);
                }
            }
            // Send up if connection is up, but hello cloud timed out.
            SendMessageAboutConnectionChanged(observer, IoTHubConnectorStatus.Connected);
        }

        public Task Pause()
        {
            // The flag is only written here; the heartbeat subscription keeps running.
            _locked = true;
            Log.Info("ConnectionMonitor paused.");
            return Task.FromResult(true);
        }

        public Task Resume()
        {
            _locked = false;
            Log.Info("ConnectionMonitor resumed.");
            return Task.FromResult(true);
        }

        public void Dispose()
        {
        }

        public Task Stop()
        {
            Log.Info("ConnectionMonitor stopping...");
            // The loop notices this only after its current interval wait, and this method polls
            // every 2 s. Example: with a 10000 ms interval, Stop can block for about 12 s.
            _isRequestingStop = true;
            while (_isRunning)
            {
                Thread.Sleep(TimeSpan.FromSeconds(2));
            }
            Log.Info("ConnectionMonitor stopped.");
            return Task.FromResult(true);
        }

        public void SetRequestUpdateFunc(Action requestUpdate)
        {
            // Stored only.
            this.RequestUpdateFunc = requestUpdate;
        }

        public Task Reset()
        {
            // Always returns false; no state is changed.
            Log.Debug(GetType().Name + " is not resetable.");
            return Task.FromResult(false);
        }

    }
}

/*
 * Polls a kiosk status web service for the last known state of a receipt printer and a backup
 * printer, and turns the answers into monitor events. Start builds the Events stream once per
 * instance. Nothing polls until Events is subscribed, and each subscription runs its own loop. The
 * loop waits one interval and idles while paused. It then fetches the status and emits an event
 * for each printer whose six flags changed since the last answer, followed by a Running state
 * event. Any failure other than a FaultException reports both printers offline and fatal and
 * forgets the previous answer. Every poll attempt ends with a heartbeat. Pause, Resume and Stop
 * act through static flags shared by all instances.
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
    public class RenvidexPrinterMonitor : IMonitor, IDisposable
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(RenvidexPrinterMonitor));
        /// <summary>
        /// Static, so a Stop on any instance ends the loop of every instance in the process; a new
        /// stream built by Start clears it.
        /// </summary>
        static bool _isRequestingStop = false;
        
        /// <summary>
        /// Used as the source name in the state and heartbeat events.
        /// </summary>
        public string Name { get; }
        public IObservable<IMonitorEvent> Events { get; private set; }
        
        /// <summary>
        /// Static: Pause on any instance holds the polling of every instance until Resume is called
        /// on any instance.
        /// </summary>
        private static bool _locked = false;
        
        private KioskStatusWsClient _wsClient;

        /// <summary>
        /// Milliseconds to wait before each poll, and the step used to recheck while paused.
        /// </summary>
        private long _interval;
        /// <summary>
        /// The previous successful answer. Null means the next answer is reported for both printers
        /// and triggers RequestUpdateFunc.
        /// </summary>
        private PrinterStatus _currentStatus;
        private RenvidexWSClientConfiguration _clientConfiguration;
        /// <summary>
        /// Invoked without a null check; it is set through SetRequestUpdateFunc.
        /// </summary>
        private Action RequestUpdateFunc;
        /// <summary>
        /// 2 minutes 10 seconds, used as the call timeout when the configured Timeout is exactly
        /// zero.
        /// </summary>
        private TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);
        /// <summary>
        /// Static: true from the start of a loop until that loop exits. Stop on any instance waits
        /// for it to fall back to false.
        /// </summary>
        private static bool _isRunning = false;
        /// <summary>
        /// The LastUpdated of each printer in the latest answer, set in GetLastKnownPrinterStatus.
        /// </summary>
        private DateTime? lastUpdatedNullLastSeenOnReceiptPrinter = null;
        private DateTime? lastUpdatedNullLastSeenOnBackupPrinter = null;

        public long Interval
        {
            get { return _interval; }
        }

        /// <summary>
        /// The first loop run by an instance logs started; every later subscription to the same
        /// instance logs restarted.
        /// </summary>
        private string startedString = "started";

        public RenvidexPrinterMonitor(RenvidexWSClientConfiguration clientConfiguration, long interval, string name = "")
        {
            _interval = interval;
            _clientConfiguration = clientConfiguration;
            Name = name;
        }

        public Task Start()
        {
            // Only the first Start builds the stream and returns true. Later calls, even after
            // Stop, return false and change nothing, because Events is never cleared.
            if (Events == null)
            {
                _isRequestingStop = false;
                // Retry resubscribes if the loop ends with an error, which starts a fresh loop.
                Events = Observable.Create<IMonitorEvent>(async observer =>
                {
                    Log.Info($"RenvidexPrinterMonitor {startedString}.");
                    startedString = "restarted";
                    _isRunning = true;
                    while (!_isRequestingStop)
                    {
                        // The wait comes first, so with an interval of 5000 the first status
                        // arrives about 5 seconds after subscription.
                        await Task.Delay(TimeSpan.FromMilliseconds((double) _interval));
                        // While paused the loop only sleeps in interval steps and sends no
                        // heartbeat, but it still exits if Stop is requested.
                        while (_locked && !_isRequestingStop)
                            await Task.Delay(TimeSpan.FromMilliseconds((double) _interval));
                        try
                        {
                            // This call can throw when the client cannot be created or the call
                            // fails. The catch blocks below decide what is emitted in that case.
                            PrinterStatus printerStatus = GetLastKnownPrinterStatus();

                            if (printerStatus.ReceiptPrinter != null)
                            {
                                var _ = printerStatus.ReceiptPrinter.LastUpdated;
                                // With no previous answer the printer is always reported.
                                // Otherwise it is reported only when a flag differs from the
                                // stored answer.
                                if (_currentStatus == null ||
                                    StatusChanged(printerStatus.ReceiptPrinter, _currentStatus.ReceiptPrinter))
                                {
                                    // Sent as KioskPrinter, with one value per flag in the same
                                    // order that StatusChanged compares them.
                                    observer.OnNext(new MonitorEvent(nameof(RenvidexPrinterMonitor), "KioskPrinter",
                                        new MonitorEvent.Printer.PaperEmpty(printerStatus.ReceiptPrinter.PaperEmpty),
                                        new MonitorEvent.Printer.CoverOpen(printerStatus.ReceiptPrinter.CoverOpen),
                                        new MonitorEvent.Printer.CutterError(printerStatus.ReceiptPrinter.CutterError),
                                        new MonitorEvent.Printer.Offline(printerStatus.ReceiptPrinter.Offline),
                                        new MonitorEvent.Printer.OverTempError(
                                            printerStatus.ReceiptPrinter.OverTempError),
                                        new MonitorEvent.Printer.FatalError(printerStatus.ReceiptPrinter.FatalError)));
                                }

                            }

                            if (printerStatus.BackupPrinter != null)
                            {
                                var _ = printerStatus.BackupPrinter.LastUpdated;
                                if (_currentStatus == null ||
                                    StatusChanged(printerStatus.BackupPrinter, _currentStatus.BackupPrinter))
                                {
                                    // The backup printer is published under the name
                                    // RestaurantPrinter.
                                    observer.OnNext(new MonitorEvent(nameof(RenvidexPrinterMonitor), "RestaurantPrinter",
                                        new MonitorEvent.Printer.PaperEmpty(printerStatus.BackupPrinter.PaperEmpty),
                                        new MonitorEvent.Printer.CoverOpen(printerStatus.BackupPrinter.CoverOpen),
                                        new MonitorEvent.Printer.CutterError(printerStatus.BackupPrinter.CutterError),
                                        new MonitorEvent.Printer.Offline(printerStatus.BackupPrinter.Offline),
                                        new MonitorEvent.Printer.OverTempError(printerStatus.BackupPrinter.OverTempError),
                                        new MonitorEvent.Printer.FatalError(printerStatus.BackupPrinter.FatalError)));
                                }
                            }

                            // Requests an update on the first answer after a start, failure or
                            // Reset. It also requests one on every poll where either printer is
                            // fatal, including one marked fatal by the stale-timestamp check, so a
                            // lasting fault requests again on each poll.
                            if (_currentStatus == null || 
                                printerStatus.ReceiptPrinter != null && printerStatus.ReceiptPrinter.FatalError ||
                                printerStatus.BackupPrinter != null && printerStatus.BackupPrinter.FatalError)
                            {
                                RequestUpdateFunc();
                            }
                            // Sent on every successful poll, whether or not any printer changed.
                            observer.OnNext(new MonitorEvent("RenvidexMonitor", Name, new MonitorEvent.RenvidexState("Running")));
                            // Stored only after the events are sent, so the next poll compares
                            // against this answer.
                            _currentStatus = printerStatus;
                        }
                        catch (FaultException faultException)
                        {
                            Log.Error("GetLastKnownPrinterStatus faulted on kiosk with message:  " + faultException.Message);
                            // A service fault keeps the previous answer and sends no offline
                            // events. The continue still runs the finally block, so a heartbeat
                            // goes out.
                            continue;
                        }
                        catch (Exception)
                        {
                            // Any other failure, such as an unreachable service, is reported as
                            // both printers offline with a fatal error.
                            Log.Debug("Could not contact RENVIDEX. Please check that RENVIDEX is running.");
                            observer.OnNext(new MonitorEvent(nameof(RenvidexPrinterMonitor), "KioskPrinter",
                                new MonitorEvent.Printer.PaperEmpty(false),
                                new MonitorEvent.Printer.CoverOpen(false),
                                new MonitorEvent.Printer.CutterError(false),
                                new MonitorEvent.Printer.Offline(true),
                                new MonitorEvent.Printer.OverTempError(false),
                                new MonitorEvent.Printer.FatalError(true)));
                            observer.OnNext(new MonitorEvent(nameof(RenvidexPrinterMonitor), "RestaurantPrinter",
                                new MonitorEvent.Printer.PaperEmpty(false),
                                new MonitorEvent.Printer.CoverOpen(false),
                                new MonitorEvent.Printer.CutterError(false),
                                new MonitorEvent.Printer.Offline(true),
                                new MonitorEvent.Printer.OverTempError(false),
                                new MonitorEvent.Printer.FatalError(true)));
                            observer.OnNext(new MonitorEvent("RenvidexMonitor", Name, new MonitorEvent.RenvidexState("Stopped")));
                            // Cleared so that the next successful answer is sent in full and calls
                            // RequestUpdateFunc.
                            _currentStatus = null;
                        }
                        finally
                        {
                            // Runs after every poll attempt, whether it succeeded or failed.
                            observer.OnNext(new MonitorEvent(nameof(RenvidexPrinterMonitor), Name, new MonitorEvent.Heartbeat(Name)));
                        }
                    }
                    // Reached only once a stop is requested; clearing the flag lets a waiting Stop
                    // return.
                    _isRunning = false;
                }).Retry();

                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }

        private PrinterStatus GetLastKnownPrinterStatus()
        {
            // The client is created lazily on the first poll and reused afterwards, so connection
            // errors surface inside the polling loop.
            if (_wsClient == null)
                SetupWsClients();
            Log.Debug("Getting printer status");
            var printerStatus = _wsClient.GetLastKnownPrinterStatus();
            Log.Debug("Got printer answer from renvidex: " + JsonConvert.SerializeObject(printerStatus, Formatting.Indented));
            
            // If the printer has not sent a status update for more than 10 minutes, something is wrong, 
            // and the printer should be considered to be offline.
            var lastUpdated = printerStatus.ReceiptPrinter?.LastUpdated;
            // Both fields are overwritten on every call, and set to null when a printer is missing
            // from the answer.
            lastUpdatedNullLastSeenOnReceiptPrinter = lastUpdated;
            lastUpdated = printerStatus.BackupPrinter?.LastUpdated;
            lastUpdatedNullLastSeenOnBackupPrinter = lastUpdated;

            // Compared against the local clock. A timestamp 10 minutes 30 seconds old gives
            // TotalMinutes 10.5 and marks the printer fatal in the returned object. A null
            // timestamp skips the check.
            if (lastUpdatedNullLastSeenOnReceiptPrinter != null && (DateTime.Now - (DateTime)lastUpdatedNullLastSeenOnReceiptPrinter).TotalMinutes > 10)
            {
                Log.Error("More than 10 minutes since receipt printer got a status update, something is wrong.");
                printerStatus.ReceiptPrinter.FatalError = true;
            }

            if (lastUpdatedNullLastSeenOnBackupPrinter != null && (DateTime.Now - (DateTime)lastUpdatedNullLastSeenOnBackupPrinter).TotalMinutes > 10)
            {
                Log.Error("More than 10 minutes since backup printer got a status update, something is wrong.");
                printerStatus.BackupPrinter.FatalError = true;
            }
            
            return printerStatus;
        }

        /// <summary>
        /// Returns false only when all six flags match, and true as soon as any one of them
        /// differs.
        /// </summary>
        private bool StatusChanged(ReceiptPrinterStatus status, ReceiptPrinterStatus currentStatus)
        {
            if (status.PaperEmpty.Equals(currentStatus.PaperEmpty) == true)
                if (status.CoverOpen.Equals(currentStatus.CoverOpen) == true)
                    if (status.CutterError.Equals(currentStatus.CutterError) == true)
                        if (status.Offline.Equals(currentStatus.Offline) == true)
                            if (status.OverTempError.Equals(currentStatus.OverTempError) == true)
                                if (status.FatalError.Equals(currentStatus.FatalError) == true)
                                    return false;
            return true;
        }

        private void SetupWsClients()
        {
            try
            {
                _wsClient = CreateKioskStatusWsClient(_clientConfiguration.ServerAddress, _clientConfiguration.ServerPort,
                    _clientConfiguration.Timeout);

                Log.Info($"RENVIDEX Connected to WS at: {_wsClient.Endpoint.Address.ToString()}");
            }
            catch (Exception ex)
            {
                Log.Error(
                    $"RENVIDEX Failed to create WS client for {_clientConfiguration.ServerAddress}:{_clientConfiguration.ServerPort}",
                    ex);
                // Rethrown after logging, so the poll fails, _wsClient stays null, and the next
                // poll tries to create the client again.
                throw;
            }
        }

        public Task Pause()
        {
            // Affects every instance, because _locked is static; a loop notices it before its next
            // poll.
            _locked = true;
            Log.Info("RenvidexPrinterMonitor paused.");
            return Task.FromResult(true);
        }

        public Task Resume()
        {
            _locked = false;
            Log.Info("RenvidexPrinterMonitor resumed.");
            return Task.FromResult(true);
        }

        public void Dispose()
        {
            // Does nothing to the client if no poll ever created it.
            _wsClient?.Close();
            
            Log.Debug("RenvidexPrinterMonitor disposed.");
        }

        public Task Stop()
        {
            Log.Info("RenvidexPrinterMonitor stopping...");
            _isRequestingStop = true;
            // Blocks the calling thread, checking every 2 seconds. Because _isRunning is static,
            // it also waits for loops started by other instances. It returns at once if no loop is
            // running.
            while (_isRunning)
            {
                Task.Delay(TimeSpan.FromSeconds(2)).Wait();
            }
            Log.Info("RenvidexPrinterMonitor stopped.");

            return Task.FromResult(true);
        }

        private KioskStatusWsClient CreateKioskStatusWsClient(string serverAddress, int serverPort, TimeSpan timeout)
        {
            BasicHttpBinding spiContractBinding = new BasicHttpBinding();
            // The host and port from the configuration are inserted into a plain HTTP address with
            // the fixed path /KioskWebService/StatusWeb/.
            EndpointAddress endpointAddress = new EndpointAddress(string.Format("http://{0}:{1}/KioskWebService/StatusWeb/",
                serverAddress, serverPort));
            KioskStatusWsClient rattaApiSpiClient = new KioskStatusWsClient(spiContractBinding, endpointAddress);

            // Only an exactly zero timeout is replaced with the default; any other value is used
            // as given.
            if (timeout.Equals(new TimeSpan(0, 0, 0)))
            {
                timeout = _defaultTimeout;
            }

            // The operation timeout is set on the opened channel and limits each status call.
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
            // Forgetting the previous answer makes the next poll send both printers in full and
            // call RequestUpdateFunc.
            _currentStatus = null;
            Log.Debug($"{GetType().Name} reset.");

            return Task.FromResult(true);
        }
    }
}

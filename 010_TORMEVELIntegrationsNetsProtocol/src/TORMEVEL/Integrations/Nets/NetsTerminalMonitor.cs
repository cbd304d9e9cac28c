using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using TORMEVEL.Contracts;
using TORMEVEL.Contracts.Monitors;
using static TORMEVEL.Contracts.Monitors.MonitorEvent;
using static TORMEVEL.Contracts.Monitors.MonitorEvent.Terminal;
using TORMEVEL.Integrations.Nets.Protocols;
using TORMEVEL.Integrations.Nets.Protocols.Results;
using TORMEVEL.Monitor;
using log4net;
using Newtonsoft.Json;

namespace TORMEVEL.Integrations.Nets;

/// <summary>
/// Polls the terminal every TerminalMonitorInterval milliseconds and emits a status event only when
/// the status changes, plus a heartbeat after each poll.
/// </summary>
public class NetsTerminalMonitor : IMonitor, IDisposable
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(NetsTerminalMonitor));

    private IObservable<IMonitorEvent> events;
    /// <summary>
    /// These flags are static, so Pause, Resume and Stop on one instance affect every monitor
    /// instance in the process.
    /// </summary>
    private static bool _locked = false;
    private static bool _isRequestingStop = false;

    private DesiredNetsSettings _netsSettings;

    private TerminalStatus _currentStatus = null;

    private TerminalStatus status;

    private Action RequestUpdateFunc;

    /// <summary>
    /// 2 minutes 10 seconds.
    /// </summary>
    private TimeSpan _defaultTimeout = new TimeSpan(0,2,10);

    
    
    public string Name { get; }

    private NetsPaymentTerminal _terminal; // an instance of the Nets payment terminal (if connected)

    /// <summary>
    /// The constructor of NetsTerminalMonitor monitor
    /// </summary>
    public NetsTerminalMonitor(
        DesiredNetsSettings netsSettings, 
        DesiredKioskSettings desiredKioskSettings,
        string name = "")
    {
        _netsSettings = netsSettings;
        Name = name;
    }

    /// <summary>
    /// Null until Start has been called.
    /// </summary>
    public IObservable<IMonitorEvent> Events => events;
 
    /// <summary>
    /// Get the monitor heartbeat interval
    /// </summary>
    public long Interval => _netsSettings.TerminalMonitorInterval;

    private string _startedString = "started";

    /// <summary>
    /// Start the NetsTerminalMonitor terminal monitor
    /// </summary>
    public Task Start()
    {
        // Observable.Create with Retry for continued monitoring
        if(events == null)
        {
            _isRequestingStop = false;
            events = Observable.Create<IMonitorEvent>(async observer =>
            { 
                Log.Info("NetsTerminalMonitor " + _startedString + ".");
                // Retry resubscribes after a fault and runs this body again, so later runs log
                // "restarted".
                _startedString = "restarted";
                
                _isRunning = true;
                while (!_isRequestingStop)
                {

                    try
                    {
                        Log.Debug("NetsTerminalMonitor trying to get status from terminal.");
                        // fetch payment terminal status
                        status = await getTerminalStatus();
                        Log.Debug("NetsTerminalMonitor received status from terminal. Status: " + (status != null ? JsonConvert.SerializeObject(status) : "null"));
                        Log.Debug("Current status: " + (_currentStatus != null ? JsonConvert.SerializeObject(_currentStatus) : "null"));
                        Log.Debug($"StatusChanged: {StatusChanged(status, _currentStatus)}");
                        
                        // A null status emits nothing and keeps the previous snapshot, so the next
                        // real status is compared against the last known one.
                        if (status != null)
                        {
                            // send the payment terminal connection status to the observers
                            if (_currentStatus == null || StatusChanged(status, _currentStatus))
                            {
                                Log.Debug("Terminal status changed");
                                observer.OnNext(new MonitorEvent(nameof(NetsTerminalMonitor), Name,  
                                    new Offline(status.Offline),
                                    new FatalError(status.FatalError),
                                    new CardInserted(status.CardInserted),
                                    new ServerConnection(status.ServerConnection.ToString()),
                                    new Vendor(status.Vendor)
                                ));
                            }

                            // The snapshot is a separate object updated field by field, so it does
                            // not share state with the object returned by the terminal.
                            if (_currentStatus == null)
                            {
                                _currentStatus = new TerminalStatus();
                            }

                            _currentStatus.Offline = status.Offline;
                            _currentStatus.FatalError = status.FatalError;
                            _currentStatus.CardInserted = status.CardInserted;
                            _currentStatus.ServerConnection = status.ServerConnection;
                            _currentStatus.Vendor = status.Vendor;

                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("Exception caught: " + e.ToString());
                        // Any failure is reported as an offline, fatal terminal, and the snapshot
                        // is cleared so the next good status is always emitted.
                        observer.OnNext(new MonitorEvent(nameof(NetsTerminalMonitor), Name,  
                            new Offline(true),
                            new FatalError(true),
                            new CardInserted(false),
                            new ServerConnection("OFFLINE"),
                            new Vendor("Nets")
                        ));

                        _currentStatus = null;
                    }
                    finally
                    {
                        // notify of starting to wait (this allows the RequestUpdateFunc to potentiall be called in between intervals 
                        observer.OnNext(new MonitorEvent(nameof(NetsTerminalMonitor), Name,  
                            new Heartbeat(Name)
                        ));   
                    }
                    
                    // delay for next status fetch from the terminal, but wait until released by scanner if locked
                    do
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(_netsSettings.TerminalMonitorInterval));
                    } while (_locked);
                }
                
                _isRunning = false;
            }).Retry();
            
            return Task.FromResult(true);
        }
        
        return Task.FromResult(false);
    }

    /// <summary>
    /// Fetches current terminal status from the NetsPaymentTerminal instance
    /// </summary>
    /// <returns>A TerminalStatus object holding the current terminal status</returns>
    async Task<TerminalStatus> getTerminalStatus()
    {
        if (_terminal == null)
        {
            var nets = new NetsTerminalClient(new NetsBaxiControllerFactory(), _netsSettings);
            _terminal = new NetsPaymentTerminal(nets);    
        }
        return await _terminal.UpdateStatusAsync(_netsSettings.TerminalMonitorTimeout);
    }

    /// <summary>
    /// True when exactly one side is null or any of the five fields differs; two nulls count as
    /// unchanged.
    /// </summary>
    private static bool StatusChanged(TerminalStatus status, TerminalStatus currentStatus)
    {
        // compare the two status objects if they differ (if they differ return TRUE)
        if (status == null && currentStatus == null)
        {
            return false;
        }

        if (status == null && currentStatus != null)
        {
            return true;
        }
        
        if (currentStatus == null && status != null)
        {
            return true;
        }
        
        if (status.Offline.Equals(currentStatus.Offline))
        {
            if (status.FatalError.Equals(currentStatus.FatalError))
            {
                if (status.CardInserted.Equals(currentStatus.CardInserted))
                {
                    // ServerConnection is compared with Equals, so a null value here throws
                    // NullReferenceException.
                    if (status.ServerConnection.Equals(currentStatus.ServerConnection))
                    {
                        if (status.Vendor.Equals(currentStatus.Vendor))
                        {
                            return false;
                        }
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Pause gets called when the barcode reader is requested: 
    /// In this case the terminal monitor suspends the monitoring polling until terminal is resumed
    /// </summary>
    /// <returns>void</returns>
    public Task Pause()
    {
        _locked = true;
        Log.Info("NetsTerminalMonitor paused.");

        return Task.FromResult(true);
    }
    /// <summary>
    /// Resume gets called when the backet reader is released: 
    /// In this case the terminal monitor resumes the monitoring polling
    /// </summary>
    /// <returns>void</returns>
    public Task Resume()
    {
        _locked = false;
        Log.Info("NetsTerminalMonitor resumed.");

        return Task.FromResult(true);
    }

    /// <summary>
    /// Stop the NetsTerminalMonitor terminal monitor
    /// </summary>
    public Task Stop()
    {
        Log.Info("NetsTerminalMonitor stopping...");
        _isRequestingStop = true;
        while(_isRunning)
        {
            Task.Delay(TimeSpan.FromSeconds(2)).Wait();
        }
        Log.Info("NetsTerminalMonitor stopped.");
        return Task.FromResult(true);
    }
    
    protected virtual void Dispose(bool disposing)
    {
        // Only closes the terminal the monitor created itself when polling.
        if (disposing && _terminal != null)
        {
            _terminal.Close();
        }
    }

    /// <summary>
    /// Dispose the payment terminal monitor object and close connection to the payment terminal
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        Log.Debug("NetsTerminalMonitor disposed.");
    }

    /// <summary>
    /// Sets a function to be called when the monitor has to provide a snapshot of current status
    /// </summary>
    /// <param name="requestUpdate"></param>
    public void SetRequestUpdateFunc(Action requestUpdate)
    {
        RequestUpdateFunc = requestUpdate;
    }

    /// <summary>
    /// Resets the monitor to its initial state
    /// </summary>
    public Task Reset()
    {
        Log.Info($"{this.GetType().Name} reset.");
        return Task.FromResult(true);
    }

    private static bool _isRunning = false;

    public NetsPaymentTerminal getCurrentNetsTerminal()
    {
        return _terminal;
    }
}

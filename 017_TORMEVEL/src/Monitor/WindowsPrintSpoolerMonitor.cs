/*
 * Polls a Windows print spooler queue and turns what it finds into printer monitor events. Start
 * builds an observable whose polling loop runs once something subscribes. Each pass reads the
 * queue's status word and, if that looks healthy, also waits on the first queued job. The loop
 * emits a printer event only when the OK/NOK result changes, and a heartbeat on every pass. Pause,
 * Resume and Stop steer the loop only through static flags, so they affect every instance in the
 * process. Each spooler query opens and closes its own printer handle.
 */
using static TORMEVEL.Contracts.DesiredKioskSettings;
using TORMEVEL.Contracts.Monitors;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Vanara.PInvoke;
using static Vanara.PInvoke.WinSpool;

namespace TORMEVEL.Monitor
{
    public class WindowsPrintSpoolerMonitor : IMonitor, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WindowsPrintSpoolerMonitor));
        private IObservable<IMonitorEvent> events;
        /// <summary>
        /// Set by Pause and cleared by Resume; static, so it is shared by every instance and
        /// checked only between polls.
        /// </summary>
        private static bool _locked;
        private PrinterSettings _printerSettings;
        private string SourceId;
        private Action RequestUpdateFunc;
        /// <summary>
        /// Last OK/NOK result; null forces the next result to be emitted, which happens on the
        /// first pass and after an exception.
        /// </summary>
        private string _currentStatus = null;
        /// <summary>
        /// Static stop flag read at the top of each pass; Stop sets it and Start clears it only
        /// when it builds the observable.
        /// </summary>
        private static bool _isRequestingStop = false;
        /// <summary>
        /// True from the end of the startup delay until the loop exits; Stop blocks on this.
        /// </summary>
        private static bool _isRunning = false;
        public string Name { get; }
        public IObservable<IMonitorEvent> Events => events;
        /// <summary>
        /// Milliseconds between polls, read from the settings on each access.
        /// </summary>
        public long Interval { get => _printerSettings.MonitorInterval; }
        private TimeSpan _defaultTimeout = new TimeSpan(0, 2, 10);
        /// <summary>
        /// Logged when a loop starts and switched to "restarted" after the first run, so later
        /// subscriptions, including those made by Retry, log differently.
        /// </summary>
        private string startedString = "started";
        public WindowsPrintSpoolerMonitor(PrinterSettings printerSettings, string name, string sourceId)
        {
            _printerSettings = printerSettings;
            Name = name;
            SourceId = sourceId;
        }

        public Task Start()
        {
            // Only the first call builds the observable and returns true; later calls return false
            // and keep the existing one. Nothing polls until something subscribes.
            if (events == null)
            {
                _isRequestingStop = false;
                // Observable.Create runs the async body once per subscriber; Retry resubscribes if
                // the sequence faults, rerunning the startup delay and the loop.
                events = Observable
                        .Create<IMonitorEvent>(async observer =>
                        {
                            // Startup delay in milliseconds, applied once per subscription before
                            // polling begins.
                            await Task.Delay(TimeSpan.FromMilliseconds(_printerSettings.MonitorStartupDelay));

                            Log.Info($"{nameof(WindowsPrintSpoolerMonitor)} {startedString}.");
                            startedString = "restarted";
                            _isRunning = true;

                            while (!_isRequestingStop)
                            {
                                try
                                {
                                    string status = null;

                                    #region Printer Status
                                    var printerStatus = GetPrinterStatus(_printerSettings.PrinterQueueName);

                                    Log.Debug($"{Name} - {nameof(printerStatus)} = {printerStatus}");
                                    // A null status means the queue could not be opened. Status 0
                                    // (idle) or any of the printing, processing or busy flags
                                    // counts as OK. Any other flag, for example door open alone,
                                    // gives NOK.
                                    if (printerStatus is null)
                                    {
                                        status = "NOK";
                                    }
                                    else if (printerStatus == 0 || (printerStatus & PRINTER_STATUS.PRINTER_STATUS_PRINTING) == PRINTER_STATUS.PRINTER_STATUS_PRINTING || (printerStatus & PRINTER_STATUS.PRINTER_STATUS_PROCESSING) == PRINTER_STATUS.PRINTER_STATUS_PROCESSING || (printerStatus & PRINTER_STATUS.PRINTER_STATUS_BUSY) == PRINTER_STATUS.PRINTER_STATUS_BUSY)
                                    {
                                        status = "OK";
                                    }
                                    else
                                    {
                                        status = "NOK";
                                    }
                                    #endregion
                                    #region Job Status
                                    // Only an OK printer is checked further. With no job status
                                    // value the OK stands; otherwise the job must carry the
                                    // complete, printed or printing flag to stay OK.
                                    if (status == "OK")
                                    {
                                        var jobStatus = GetPrinterJobStatus(_printerSettings.PrinterQueueName, _printerSettings.TimeoutPrinting);
                                        Log.Debug($"{Name} - {nameof(jobStatus)} = {jobStatus}");

                                        if (jobStatus.HasValue)
                                        {
                                            if ((jobStatus & JOB_STATUS.JOB_STATUS_COMPLETE) == JOB_STATUS.JOB_STATUS_COMPLETE || (jobStatus & JOB_STATUS.JOB_STATUS_PRINTED) == JOB_STATUS.JOB_STATUS_PRINTED || (jobStatus & JOB_STATUS.JOB_STATUS_PRINTING) == JOB_STATUS.JOB_STATUS_PRINTING || jobStatus.Value is (JOB_STATUS.JOB_STATUS_RETAINED | JOB_STATUS.JOB_STATUS_PRINTING))
                                            {
                                                status = "OK";
                                            }
                                            else
                                            {
                                                status = "NOK";
                                            }
                                        }
                                    }
                                    #endregion

                                    Log.Debug($"{Name} - {nameof(status)} = {status}");
                                    // Emits only on the first result or a change. OK last time and
                                    // OK now sends nothing, while OK then NOK sends Offline and
                                    // FatalError true, with CoverOpen and PaperEmpty taken from
                                    // the status flags.
                                    if ((status != null) && ((_currentStatus == null) || StatusChanged(status, _currentStatus)))
                                    {
                                        Log.Debug("Printer status changed");
                                        observer.OnNext(
                                            new MonitorEvent(nameof(WindowsPrintSpoolerMonitor), SourceId, new MonitorEvent.MonitorEventBase[] {
                                                new MonitorEvent.Printer.Offline(status.Equals("NOK")),
                                                new MonitorEvent.Printer.CoverOpen((printerStatus & PRINTER_STATUS.PRINTER_STATUS_DOOR_OPEN) == PRINTER_STATUS.PRINTER_STATUS_DOOR_OPEN),
                                                new MonitorEvent.Printer.PaperEmpty((printerStatus & PRINTER_STATUS.PRINTER_STATUS_PAPER_OUT) == PRINTER_STATUS.PRINTER_STATUS_PAPER_OUT),
                                                new MonitorEvent.Printer.FatalError(status.Equals("NOK")),
                                                new MonitorEvent.Printer.CutterError(false),
                                                new MonitorEvent.Printer.OverTempError(false)
                                            }
                                            ));
                                    }

                                    _currentStatus = status;
                                }
                                catch (Exception e)
                                {
                                    // Any failure in the pass reports the printer offline and
                                    // faulted, and clearing the last status makes the next
                                    // successful pass emit again.
                                    Log.Error($"Exception caught: {e.ToString()}");
                                    observer.OnNext(
                                            new MonitorEvent(nameof(WindowsPrintSpoolerMonitor), SourceId, new MonitorEvent.MonitorEventBase[] {
                                                new MonitorEvent.Printer.Offline(offline: true),
                                                new MonitorEvent.Printer.FatalError(fatalError: true),
                                            }));
                                    _currentStatus = null;
                                }
                                finally
                                {
                                    // A heartbeat goes out on every pass, success or failure,
                                    // tagged with Name rather than SourceId.
                                    observer.OnNext(
                                          new MonitorEvent(nameof(WindowsPrintSpoolerMonitor), Name, new MonitorEvent.MonitorEventBase[] {
                                              new MonitorEvent.Heartbeat(Name)
                                          }));
                                }

                                // While paused, the loop keeps sleeping one interval at a time and
                                // only polls again after Resume; a Stop ends it.
                                do
                                {
                                    await Task.Delay(TimeSpan.FromMilliseconds(_printerSettings.MonitorInterval));
                                } while (_locked && !_isRequestingStop);
                            }

                            // Marks the loop finished so a blocked Stop can return.
                            _isRunning = false;

                         })
                        .Retry();
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }

        #region private methods

        /// <summary>
        /// Returns the queue's PRINTER_INFO_2 status flags, or null when OpenPrinter fails. When
        /// the configured control code contains the marker, the enable command is first sent as its
        /// own raw spool job on every poll.
        /// </summary>
        private PRINTER_STATUS? GetPrinterStatus(string localPrinterName)
        {
            if (OpenPrinter(localPrinterName, out var hPrinter))
            {
                //ASB
                if (_printerSettings.PrinterControlCode.Contains("SNBC"))
                {
                    byte[] enableASBMode = new byte[] { 29, 97, 255 }; // GS 'a' n : Enable ASB mode
                    SendToPrinter(enableASBMode, "ASB enable", localPrinterName);
                }

                var pInfo2 = GetPrinter<PRINTER_INFO_2>(hPrinter);
                ClosePrinter(hPrinter);
                return pInfo2.Status;

            }
            else
            {
                Log.Warn($"OpenPrinter or {nameof(GetPrinter)} failed for printer: {localPrinterName}");
            }
            ClosePrinter(hPrinter);
            return null;
        }

        /// <summary>
        /// Waits up to timeout milliseconds on the first queued job and returns its last non-zero
        /// status, or null on timeout or when nothing usable was seen. The check returns true at
        /// once for an empty queue (job id 0), for an unopenable queue, and for every status except
        /// an exact ERROR. An exact ERROR keeps it spinning until the timeout, which logs a warning
        /// and returns null. Example: the first job reports PRINTING, so lastStatus becomes
        /// PRINTING and is returned after one check.
        /// </summary>
        private JOB_STATUS? GetPrinterJobStatus(string localPrinterName, int timeout)
        {
            JOB_STATUS? lastStatus = null;
            bool waitResult = SpinWait.SpinUntil(() =>
            {
                var jobStat = GetFirstPrinterJob(localPrinterName);
                if (jobStat.HasValue)
                {
                    var status = jobStat!.Value.Status;
                    int jobId = (int)jobStat!.Value.JobId;
                    if (jobId == 0)
                    {
                        return true;
                    }
                    Log.Debug($"JobId: {jobStat!.Value.JobId}, Status: {jobStat!.Value.Status}");
                    if (status == JOB_STATUS.JOB_STATUS_ERROR)
                    {
                        return false; // enter next loop.
                    }
                    else if (status is JOB_STATUS.JOB_STATUS_PRINTED or JOB_STATUS.JOB_STATUS_COMPLETE)
                    {
                        return true;
                    }
                    else if (status == 0 && !DoesPrinterJobExists(jobId, localPrinterName)) //Sometimes job status is not reliable(like with the printer power off).
                    {
                        lastStatus = JOB_STATUS.JOB_STATUS_COMPLETE; // TreatAs: JOB_STATUS.JOB_STATUS_COMPLETE
                        return true;
                    }
                    else
                    {
                        if (status != 0) //(status = 0, None mean Spooling)
                        {
                            lastStatus = status;
                        }
                    }
                }
                return true;
            }, timeout);

            if (waitResult)
            {
                return lastStatus;
            }
            else
            {
                Log.Warn($"WaitForPrinterJobToCompleteOrError timeout, printer: {localPrinterName}");
            }
            return null;
        }

        /// <summary>
        /// FirstOrDefault over a struct sequence yields a default JOB_INFO_2 with JobId 0 for an
        /// empty queue, so null here only means OpenPrinter failed.
        /// </summary>
        private JOB_INFO_2? GetFirstPrinterJob(string localPrinterName)
        {
            if (OpenPrinter(localPrinterName, out var hPrinter))
            {
                IEnumerable<JOB_INFO_2> jobsCollection = EnumJobs<JOB_INFO_2>(hPrinter, 0, uint.MaxValue);
                ClosePrinter(hPrinter);
                return jobsCollection.FirstOrDefault();
            }
            else
            {
                Log.Warn($"OpenPrinter or {nameof(EnumJobs)} failed for printer: {localPrinterName}");
            }
            return null;
        }

        /// <summary>
        /// Enumerates every job from index 0 and reports whether one with the given id is present;
        /// it also returns false when the queue cannot be opened.
        /// </summary>
        private bool DoesPrinterJobExists(int jobId, string localPrinterName)
        {
            if (OpenPrinter(localPrinterName, out var hPrinter))
            {
                IEnumerable<JOB_INFO_2> jobsCollection = EnumJobs<JOB_INFO_2>(hPrinter, 0, uint.MaxValue);
                ClosePrinter(hPrinter);
                return (jobsCollection.FirstOrDefault(j => j.JobId == jobId) is JOB_INFO_2 result) && (result.JobId == jobId);
            }
            else
            {
                Log.Warn($"OpenPrinter or {nameof(EnumJobs)} failed for printer: {localPrinterName}, JobId: {jobId}");
            }
            return false;
        }

        #region Refer to https://stackoverflow.com/a/2315142
        /// <summary>
        /// Sends the bytes as one RAW document, which the spooler passes to the device without
        /// driver rendering. Returns the job id from StartDocPrinter (0 or less when that call
        /// fails), or null if the printer cannot be opened.
        /// </summary>
        private int? SendToPrinter(byte[] receiptData, string documentName, string localPrinterName)
        {
            int? jobId = null;
            if (OpenPrinter(localPrinterName, out var hPrinter))
            {
                var docInfo = new DOC_INFO_1()
                {
                    pDatatype = "RAW",
                    pDocName = documentName,
                };

                jobId = (int)StartDocPrinter(hPrinter, 1, ref docInfo);
                if (jobId > 0)
                {
                    bool writePrinterRes = false;
                    int lastWin32Err = 0;
                    uint cbWritten = 0;
                    // Once StartDocPrinter has succeeded, the document is ended whether or not the
                    // page could be started or the write succeeded.
                    if (StartPagePrinter(hPrinter))
                    {
                        writePrinterRes = WritePrinter(hPrinter, receiptData, receiptData.Length, out cbWritten);
                        EndPagePrinter(hPrinter);
                    }

                    EndDocPrinter(hPrinter);

                    if (!writePrinterRes)
                    {
                        lastWin32Err = Marshal.GetLastWin32Error();
                        Log.Warn($"LastWin32Error: {lastWin32Err}, Printer: {localPrinterName}, JobId: {jobId}");
                    }
                }
                else
                {
                    Log.Warn($"StartDocPrinter failed for printer: {localPrinterName}, JobId: {jobId}");
                }
                ClosePrinter(hPrinter);
            }
            else
            {
                Log.Warn($"OpenPrinter failed for printer: {localPrinterName}, JobId: {jobId}");
                ClosePrinter(hPrinter);
                return null;
            }

            return jobId;
        }
        #endregion

        /// <summary>
        /// Releases the handle through the SafeHandle and then the native call. Any exception is
        /// logged and swallowed, so cleanup cannot abort a poll.
        /// </summary>
        private void ClosePrinter(SafeHPRINTER hPrinter)
        {
            try
            {
                hPrinter.ReleaseOwnership();
                hPrinter.Close();
                _ = Vanara.PInvoke.WinSpool.ClosePrinter(hPrinter);
            }
            catch (Exception)
            {
                Log.Warn("ClosePrinter failed.");
            }
        }

        private static bool StatusChanged(string status, string currentStatus)
        {
            return !status.Equals(currentStatus);
        }

        #endregion
        /// <summary>
        /// Only sets the shared flag. The loop finishes its current pass and then keeps waiting one
        /// interval at a time.
        /// </summary>
        public Task Pause()
        {
            _locked = true;
            Log.Info($"{nameof(WindowsPrintSpoolerMonitor)} paused.");
            return Task.FromResult(true);
        }

        public Task Resume()
        {
            _locked = false;
            Log.Info($"{nameof(WindowsPrintSpoolerMonitor)} resumed.");
            return Task.FromResult(true);
        }

        public void Dispose()
        {
            Log.Debug($"{nameof(WindowsPrintSpoolerMonitor)} disposed.");
        }

        public void SetRequestUpdateFunc(Action requestUpdate)
        {
            RequestUpdateFunc = requestUpdate;
        }

        /// <summary>
        /// Only logs; no status or flags are cleared.
        /// </summary>
        public Task Reset()
        {
            Log.Info($"{GetType().Name} reset.");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Blocks the caller, checking every two seconds until the loop reports it has exited, then
        /// returns an already completed task. If no loop is running it returns at once.
        /// </summary>
        public Task Stop()
        {
            Log.Info($"{nameof(WindowsPrintSpoolerMonitor)} stopping...");

            _isRequestingStop = true;
            while (_isRunning == true)
            {
                Task.Delay(TimeSpan.FromSeconds(2)).Wait();
            }
            Log.Info($"{nameof(WindowsPrintSpoolerMonitor)} stopped.");
            return Task.FromResult(true);
        }
    }
}

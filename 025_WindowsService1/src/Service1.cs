/*
 * On start, stops and then restarts another Windows service chosen by name, logging each outcome
 * as a warning to the event log. It then arms a repeating five-second timer whose handler stops
 * this service. The stop wait and the start wait share one 30-second budget. The three write
 * helpers share one EventLog instance and set its source on every call.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;

namespace WindowsService1
{
    public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// Created in OnStart, so Elapsed is raised on a thread-pool thread, not the service's
        /// control thread.
        /// </summary>
        System.Timers.Timer tm;
        private EventLog log = new EventLog();
        /// <summary>
        /// Each flag gates one of the three write helpers, and all start true.
        /// </summary>
        private bool ERR_LOG = true;
        private bool WARNING_LOG = true;
        private bool EVENT_LOG = true;
        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            string serviceName = "CMS Terminal Integration Service";
            int timeoutMilliseconds = 30000;

            System.ServiceProcess.ServiceController service = new System.ServiceProcess.ServiceController(serviceName);
            // Any failure while stopping, waiting or starting, including a timeout thrown by
            // WaitForStatus, lands in the catch below, so OnStart still arms the timer.
            try
            {
                int millisec1 = Environment.TickCount;
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                WriteWarning("Encounter critical error try to restart the service ");
                // Stop is requested only when the service is not already stopped; for an already
                // stopped service the wait returns at once.
                if (service.Status != ServiceControllerStatus.Stopped) service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                // count the rest of the timeout
                int millisec2 = Environment.TickCount;
                // The time the stop wait used is deducted, so a 12000 ms stop leaves 18000 ms for
                // reaching Running.
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (millisec2 - millisec1));
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                WriteWarning("ReStartService sucessfully. " + DateTime.Now.ToString());
            }
            catch (Exception ex)
            {
                WriteWarning("Error: " + ex.Message);
                WriteWarning("Error: Could not restart the service.");
            }

            // With AutoReset true, Elapsed would repeat every five seconds, but its first tick
            // already asks this service to stop.
            tm = new System.Timers.Timer(5000); // 5 seconds
            tm.AutoReset = true;
            tm.Elapsed += new System.Timers.ElapsedEventHandler(timer_process);
            tm.Start();

        }

        private void timer_process(object sender, ElapsedEventArgs e)
        {
            // ServiceBase.Stop asks this service to stop, which leads to OnStop.
            Stop();
        }

        public void WriteErrorLog(string message)
        {
            try
            {
                if ( ERR_LOG == true )
                {
                    // The source is set before every write because WriteEntry needs a source name.
                    log.Source = "CMS Service Manager";
                    log.WriteEntry(message, EventLogEntryType.Error);
                }
            }
            catch (Exception ex)
            {
                // The fallback entry goes through the same EventLog, and any exception it throws
                // is not caught here.
                log.WriteEntry("Write EventLog get error: " + ex.Message, EventLogEntryType.Error);
            }
        }

        public void WriteWarning(string message)
        {
            try
            {
                if (WARNING_LOG == true)
                {
                    log.Source = "CMS Service Manager";
                    log.WriteEntry(message, EventLogEntryType.Warning);
                }
            }
            catch (Exception ex)
            {
                log.WriteEntry("Write EventLog get error: " + ex.Message, EventLogEntryType.Error);
            }

        }

        public void WriteInfo(string message)
        {
            try
            {
                if (EVENT_LOG == true)
                {
                    log.Source = "CMS Service Manager";
                    log.WriteEntry(message, EventLogEntryType.Information);
                }
            }
            catch (Exception ex)
            {
                log.WriteEntry("Write EventLog get error: " + ex.Message, EventLogEntryType.Error);
            }

        }
        protected override void OnStop()
        {
        }
    }
}

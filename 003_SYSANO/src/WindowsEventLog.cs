using System;
using System.Diagnostics;

namespace SYSANO
{
    /// <summary>
    /// Writes the service's entries to the event log under the source "CMS Terminal Integration
    /// Service"; the same three methods as the restart service (025) has.
    /// </summary>
    public class WindowsEventLog
    {
        private EventLog log = new EventLog();
        private bool ERR_LOG = true;
        private bool WARNING_LOG = true;
        private bool EVENT_LOG = true;

        public void WriteErrorLog(string message)
        {
            try
            {
                if (ERR_LOG == true)
                {
                    log.Source = "CMS Terminal Integration Service";
                    log.WriteEntry(message, EventLogEntryType.Error);
                }
            }
            catch (Exception ex)
            {
                log.WriteEntry("Write EventLog get error: " + ex.Message, EventLogEntryType.Error);
            }
        }

        public void WriteWarning(string message)
        {
            try
            {
                if (WARNING_LOG == true)
                {
                    log.Source = "CMS Terminal Integration Service";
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
                    log.Source = "CMS Terminal Integration Service";
                    log.WriteEntry(message, EventLogEntryType.Information);
                }
            }
            catch (Exception ex)
            {
                log.WriteEntry("Write EventLog get error: " + ex.Message, EventLogEntryType.Error);
            }
        }
    }
}

namespace CTIICP_EventLog
{
}

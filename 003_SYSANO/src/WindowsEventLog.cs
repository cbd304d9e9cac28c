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

        public void WriteErrorLog(string message)
        {
            Write(message, EventLogEntryType.Error);
        }

        public void WriteWarning(string message)
        {
            Write(message, EventLogEntryType.Warning);
        }

        public void WriteInfo(string message)
        {
            Write(message, EventLogEntryType.Information);
        }

        private void Write(string message, EventLogEntryType type)
        {
            try
            {
                log.Source = "CMS Terminal Integration Service";
                log.WriteEntry(message, type);
            }
            catch (Exception ex)
            {
                log.WriteEntry("Write EventLog get error: " + ex.Message, EventLogEntryType.Error);
            }
        }
    }
}

// Empty: Zaltavex_Client.cs has "using CTIICP_EventLog;".
namespace CTIICP_EventLog
{
}

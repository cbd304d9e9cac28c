/*
 * Keeps a capped, observable list of status messages, each stamped with local time when it is
 * created. AddEntry ignores null and, when the list is exactly at the cap, drops the oldest entry
 * before appending. The cap starts from ConfigurationHelper.Instance.MaxStatusLogSize and
 * SetMaxLogSize changes it; both methods lock on the collection itself.
 */
using System;
using System.Collections.ObjectModel;

namespace com.Zaltavex.ChipDnaClientGui.DataObjects
{
    public class StatusLogEntry
    {
        public StatusLogEntry(string text)
        {
            LogTime = DateTime.Now;
            Text = text;
        }

        public DateTime LogTime { get; private set; }

        public string LogTimeString
        {
            get { return LogTime.ToString("yyy-MM-dd HH:mm:ss"); }
        }

        public string Text { get; private set; }
    }

    public class StatusLogHandler
    {
        private readonly ObservableCollection<StatusLogEntry> _logEntries;
        private int _maximumLogSize;

        public StatusLogHandler()
        {
            _logEntries = new ObservableCollection<StatusLogEntry>();
            _maximumLogSize = ConfigurationHelper.Instance.MaxStatusLogSize;
        }

        public ObservableCollection<StatusLogEntry> LogEntries
        {
            get { return _logEntries; }
        }

        public void AddEntry(StatusLogEntry statusLogEntry)
        {
            if (statusLogEntry == null)
            {
                return;
            }

            lock (_logEntries)
            {
                // E.g. with a cap of 3 and 3 entries, the first entry is removed and the new one
                // added, leaving 3.
                if (_logEntries.Count == _maximumLogSize)
                {
                    _logEntries.RemoveAt(0);
                }

                _logEntries.Add(statusLogEntry);
            }
        }

        public void SetMaxLogSize(int maxLogSize)
        {
            // Values below 1 are ignored, leaving the cap unchanged.
            if (maxLogSize < 1)
            {
                return;
            }
            lock (_logEntries)
            {
                _maximumLogSize = maxLogSize;

                // Lowering the cap trims from the front: 10 entries with a new cap of 4 loses the
                // oldest six.
                while (_logEntries.Count > _maximumLogSize)
                {
                    _logEntries.RemoveAt(0);
                }
            }
        }
    }
}

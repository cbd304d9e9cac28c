/*
 * Uses the existence of a file at a path as a lock flag. Lock creates an empty file only when none
 * exists and reports whether it created it, and the state queries report LOCKED whenever the file
 * exists.
 */
using log4net;
using System;
using System.IO;

namespace TORMEVEL.Integrations.BoxSwitch
{
    public enum LockState
    {
        UNLOCKED = 0,
        LOCKED = 1
    }

    public class LockFileClient
    {
        private readonly string _path;
        private readonly ILog _log = LogManager.GetLogger(typeof(LockFileClient));

        public LockFileClient(string path)
        {
            _path = path;
        }

        public bool Lock()
        {
            bool success = false;
            _log.DebugFormat("Creating lock file {0}", _path);
            // Lock and GetLockState both lock on the path string, so they do not interleave with
            // each other.
            lock (_path)
            {
                if (!File.Exists(_path))
                {
                    try
                    {
                        // The file is closed straight away so no handle stays open. Success stays
                        // false when the file already exists or creation throws.
                        File.Create(_path).Close();
                        success = true;
                        _log.InfoFormat("Lock file {0} has been created", _path);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Failed to create lock file, details", ex);
                    }
                }
                else
                {
                    _log.WarnFormat("Lock file {0} already exists", _path);
                }
            }

            return success;
        }

        public bool IsLocked()
        {
            return GetLockState() == LockState.LOCKED;
        }

        public bool IsUnlocked()
        {
            return GetLockState() == LockState.UNLOCKED;
        }

        public LockState GetLockState()
        {
            lock (_path)
            {
                return File.Exists(_path) ? LockState.LOCKED : LockState.UNLOCKED;
            }
        }
    }
}

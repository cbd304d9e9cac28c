/*
 * Thin wrapper that forwards info, warning and error messages to one log4net logger shared by all
 * instances.
 */
namespace TORMEVEL
{
    class KioskLogger
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger
       (typeof(KioskLogger));
        public void Info(string message)
        {
            Log.Info(message);
        }

        public void Warn(string message)
        {
            Log.Warn(message);
        }
        public void Error(string message)
        {
            Log.Error(message);
        }
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;

namespace TORMEVEL.IoTHub.DotnetConnector;

public partial class DotnetIoTHubConnector
{
    /// <summary>
    /// One lock per connector, so Reinitialize never swaps the client in the middle of another call.
    /// </summary>
    private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Runs the action under the connector's lock, trying up to numberOfRetries times in all, with the
    /// given delay between tries. Each failure is logged with the additional log data; the last one is
    /// rethrown.
    /// </summary>
    private async Task<T> LockAndExecuteWithRetries<T>(string actionNameForLogs, int numberOfRetries, Func<Task<T>> action, int? millisecondDelayBetweenRetries = null, Func<string> getAdditionalLogDataOnErrorFunc = null)
    {
        SemaphoreDebug.LogDebug("Waiting for lock: " + actionNameForLogs);
        await _lock.WaitAsync().ConfigureAwait(false);
        SemaphoreDebug.LogDebug("Got lock: " + actionNameForLogs);
        try
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return await action().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    string additionalLogData = getAdditionalLogDataOnErrorFunc?.Invoke();
                    if (attempt >= numberOfRetries)
                    {
                        Log.Error(string.Format("{0} failed on try {1} of {2}, giving up. {3}", actionNameForLogs, attempt, numberOfRetries, additionalLogData), ex);
                        throw;
                    }
                    Log.Warn(string.Format("{0} failed on try {1} of {2}, trying again. {3}", actionNameForLogs, attempt, numberOfRetries, additionalLogData), ex);
                }
                if (millisecondDelayBetweenRetries.HasValue)
                {
                    await Task.Delay(millisecondDelayBetweenRetries.Value).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _lock.Release();
            SemaphoreDebug.LogDebug("Released lock: " + actionNameForLogs);
        }
    }
}

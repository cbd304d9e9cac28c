/*
 * Lets a transaction be cancelled through Token only until it is marked past the point of no
 * return; from then on Abort returns false. One lock serializes marking and aborting, so a cancel
 * never follows the mark.
 */
using System;
using System.Threading;

namespace TORMEVEL.TransactionConnector
{
    public class TransactionCancellationToken : IDisposable
    {
        public bool HasPassedThePointOfNoReturn { get; private set; }

        public CancellationToken Token => _cancellationTokenSource.Token;

        public void PointOfNoReturnHasPassed()
        {
            lock (_hasPassedThePointOfNoReturnLockObject)
            {
                HasPassedThePointOfNoReturn = true;
            }
        }

        //Returns true if the abort was successfull, false otherwise
        public bool Abort()
        {
            // The unlocked read only shortcuts the common case; the re-check under the lock
            // decides. Repeated aborts before the mark each return true.
            if (!HasPassedThePointOfNoReturn)
            {
                lock (_hasPassedThePointOfNoReturnLockObject)
                {
                    if (!HasPassedThePointOfNoReturn)
                    {
                        _cancellationTokenSource.Cancel();
                        return true;
                    }
                }
            }

            return false;
        }

        public void Dispose()
        {
            _cancellationTokenSource.Dispose();
        }

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private readonly object _hasPassedThePointOfNoReturnLockObject = new object();

    }
}

/*
 * A concurrent queue that drops its oldest items once a new item pushes the count past
 * MaxQueueLength.
 */
using System.Collections.Concurrent;

namespace TORMEVEL.OpenCloseRules
{
    public sealed class FixedSizeConcurrentQueue<T> : ConcurrentQueue<T>
    {
        public int MaxQueueLength { get; }

        private readonly object syncObject = new object();

        public FixedSizeConcurrentQueue(int maxQueueLength)
        {
            this.MaxQueueLength = maxQueueLength;
        }

        /// <summary>
        /// This hides the base Enqueue rather than overriding it, so trimming happens only through
        /// this type. With a max of 3 and 3 items held, a fourth enqueue dequeues the oldest.
        /// </summary>
        public new void Enqueue(T item)
        {
            base.Enqueue(item);

            lock (this.syncObject)
            {
                while (base.Count > this.MaxQueueLength)
                {
                    T item1;
                    base.TryDequeue(out item1);
                }
            }
        }
    }
}

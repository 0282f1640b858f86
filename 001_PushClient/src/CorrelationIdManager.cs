using System.Threading;

namespace Push.Client
{
    /// <summary>
    /// Guarantees unique sequence numbers, can be contended over by many threads
    /// </summary>
    public class CorrelationIdManager
    {
        /// <summary>
        /// The first id issued is 1. After int.MaxValue ids the increment wraps to int.MinValue, so
        /// uniqueness holds only within 2^32 calls.
        /// </summary>
        private int correlationId = 0;
        public int TakeOne()
        {
            return Interlocked.Increment(ref correlationId);
        }
    }
}

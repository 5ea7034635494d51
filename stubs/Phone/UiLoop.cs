// Stand-in for the phone's main (UI) thread, shared by both phone stand-ins: one queue of work,
// run on the thread that pumps it. It counts the app's async void methods still running, so
// the stand-ins know when the app's pending work is done.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Phone
{
    public class UiLoop : SynchronizationContext
    {
        readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();
        readonly int m_nThread = Environment.CurrentManagedThreadId;
        int m_nOperations;
        public Action<Exception> OnError = ex => Console.WriteLine("ERROR " + ex.Message);

        public bool IsMainThread => Environment.CurrentManagedThreadId == m_nThread;

        public override void Post(SendOrPostCallback d, object state) => m_queue.Add(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => d(state);
        public override SynchronizationContext CreateCopy() => this;
        public override void OperationStarted() => Interlocked.Increment(ref m_nOperations);
        public override void OperationCompleted() => Interlocked.Decrement(ref m_nOperations);

        /// <summary>Runs queued work until nothing is queued or running, or the time is up.</summary>
        public void RunPending(TimeSpan limit, bool bUntilLimit = false)
        {
            DateTime end = DateTime.UtcNow + limit;
            while (DateTime.UtcNow < end)
            {
                if (m_queue.TryTake(out Action work, 50))
                {
                    try { work(); }
                    catch (Exception ex) { OnError(ex); }
                }
                else if (!bUntilLimit && m_nOperations <= 0)
                    return;
            }
        }
    }
}

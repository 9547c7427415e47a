/*
 * Runs each posted callback on a thread-pool thread and installs a new instance of itself there,
 * so continuations captured inside the callback also return to the pool.
 */
using System.Threading;

namespace de.fenletec.canlibcore
{
    public class ThreadPoolSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback action, object state)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback((state) => 
            {
                SynchronizationContext.SetSynchronizationContext(new ThreadPoolSynchronizationContext());
                action(state);
            }), state);
        }
        public override SynchronizationContext CreateCopy()
        {
            return new ThreadPoolSynchronizationContext();
        }
    }
}

/*
 * Adapts a WaitHandle to a Task<bool>: a one-shot thread-pool wait completes the task, and the
 * wait registration is released once the task has finished.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace de.fenletec.canlibcore
{
    internal static class AwaitExtensions
    {
        internal static Task<bool> WaitOneAsync(this WaitHandle waitHandle, int timeout = -1)
        {
            if (waitHandle == null)
                throw new ArgumentNullException(nameof(waitHandle));

            var tcs = new TaskCompletionSource<bool>();
            var rwh = ThreadPool.RegisterWaitForSingleObject(waitHandle,
                (state, timedOut) => { ((TaskCompletionSource<bool>)state).TrySetResult(!timedOut); }, tcs, timeout, true);
            tcs.Task.ContinueWith((antecedent) => { return rwh.Unregister(null); });
            return tcs.Task;
        }
    }
}

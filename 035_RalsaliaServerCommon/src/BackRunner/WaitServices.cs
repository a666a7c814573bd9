using System;
using System.Threading;

namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// The waits of the work queue workers: between polls of an empty queue, and for the workers
    /// to end.
    /// </summary>
    public class WaitServices
    {
        /// <summary>
        /// Waits until the handle is set or the time is up; true when it was set.
        /// </summary>
        public virtual bool WaitOne(WaitHandle handle, TimeSpan timeout)
        {
            return handle.WaitOne(timeout);
        }

        public virtual void Join(Thread thread)
        {
            thread.Join();
        }
    }
}

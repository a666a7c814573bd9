/*
 * Two work dispatchers share one interface: one hands callbacks to ThreadUtils to queue, and the
 * other invokes them directly on the calling thread.
 */
using System;

using Ralsalia.Common.Logger;

namespace Ralsalia.Common
{
    public class ThreadSevices : IThreadSevices
    {
        public void QueueWorkItem(Action callback)
        {
              ThreadUtils.QueueWorkItem(callback);
        }

        public void QueueWorkItem<T>(Action<T> callback, T param)
        {
            ThreadUtils.QueueWorkItem(callback, param);
        }
    }

    public class DirectCallThreadSevices : IThreadSevices
    {
        public void QueueWorkItem(Action callback)
        {
            // Runs synchronously, so the callback finishes, and any exception it throws reaches
            // the caller, before this returns.
            callback();
        }

        public void QueueWorkItem<T>(Action<T> callback, T param)
        {
            callback(param);
        }
    }
}

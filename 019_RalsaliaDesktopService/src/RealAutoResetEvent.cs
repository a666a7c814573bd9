using System;
using System.Threading;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// IAutoResetEvent over an unsignalled System.Threading.AutoResetEvent.
    /// </summary>
    public class RealAutoResetEvent : IAutoResetEvent
    {
        private readonly AutoResetEvent inner = new AutoResetEvent(false);

        public bool WaitOne(int millisecondsTimeout)
        {
            return inner.WaitOne(millisecondsTimeout);
        }

        public bool WaitOne(TimeSpan timeout)
        {
            return inner.WaitOne(timeout);
        }

        public void Set()
        {
            inner.Set();
        }

        public WaitHandle AsWaitHandle()
        {
            return inner;
        }
    }
}

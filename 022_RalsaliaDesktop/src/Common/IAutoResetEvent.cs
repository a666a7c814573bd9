/*
 * Wraps an auto-reset event: timed waits, signalling and access to its raw wait handle.
 */
using System;
using System.Threading;

namespace Ralsalia.Desktop.Common
{
    public interface IAutoResetEvent
    {
        bool WaitOne(int millisecondsTimeout);

        bool WaitOne(TimeSpan timeout);

        void Set();

        WaitHandle AsWaitHandle();
    }
}

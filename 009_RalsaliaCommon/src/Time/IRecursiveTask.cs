/*
 * Declares a disposable task that is controlled through Start and Stop.
 */
using System;

namespace Ralsalia.Common.Time
{
    public interface IRecursiveTask : IDisposable
    {
        void Start();
        void Stop();
    }
}

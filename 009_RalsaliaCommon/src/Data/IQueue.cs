/*
 * Declares a generic queue: items go in through Enqueue and come out through Dequeue, which waits
 * up to a given timeout; WaitHandle signals can be linked and unlinked.
 */
using System;

namespace Ralsalia.Common.Data
{
    public interface IQueue<T>
    {
        void Enqueue(T itemToAdd);

        T Dequeue(TimeSpan waitTimeout);

        void LinkToSignal(System.Threading.WaitHandle signal);

        void UnlinkFromSignal(System.Threading.WaitHandle signal);

        int Count { get; }

        int RunningCount { get; }
    }
}

/*
 * Minimal thread abstraction: start the thread, then join it with or without a millisecond
 * timeout.
 */
using System;

namespace Ralsalia.Desktop.Common
{
    public interface IThread
    {
        void Start();

        void Join();

        bool Join(Int32 millisecondsTimeout);
    }
}

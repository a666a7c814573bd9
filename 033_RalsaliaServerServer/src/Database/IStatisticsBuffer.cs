/*
 * Declares a sink that records a byte count against a named counter at a given time.
 */
using System;

using Ralsalia.Common.Stat;

namespace Ralsalia.Server.Server.Database
{
    public interface IStatisticsBuffer
    {
        void UpdateCounter(CounterNames counter, long byteCount, DateTime time);
    }
}

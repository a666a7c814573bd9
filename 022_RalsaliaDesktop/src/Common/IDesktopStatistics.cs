/*
 * Desktop statistics sink: callers report desktop state and throttle changes, read the results as
 * serializable SingleDesktopStatistic items, and call Shutdown.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Common
{
    public interface IDesktopStatistics
    {
        void UpdateState(DesktopState state, DesktopSupplementState supplementState);

        IEnumerable<SingleDesktopStatistic> GetSerializableStatistics();

        void UpdateThrottleState(bool currentThrottleState);

        void Shutdown();
    }
}

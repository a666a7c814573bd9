using System.Diagnostics;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// IPerformanceCounter over a read-only System.Diagnostics.PerformanceCounter.
    /// </summary>
    public class RealPerformaceCounter : IPerformanceCounter
    {
        private readonly PerformanceCounter inner;

        public RealPerformaceCounter(string categoryName, string counterName, string instanceName)
        {
            inner = new PerformanceCounter(categoryName, counterName, instanceName, true);
        }

        public float NextValue()
        {
            return inner.NextValue();
        }

        public string CategoryName { get { return inner.CategoryName; } }
        public string CounterName { get { return inner.CounterName; } }
        public string InstanceName { get { return inner.InstanceName; } }
    }
}

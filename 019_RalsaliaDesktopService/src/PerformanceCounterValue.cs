using System;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// One sampled value of a performance counter, as logged in the performance capsule.
    /// </summary>
    [Serializable]
    public class PerformanceCounterValue
    {
        public string CategoryName { get; set; }
        public string CounterName { get; set; }
        public string InstanceName { get; set; }
        public float Value { get; set; }
    }
}

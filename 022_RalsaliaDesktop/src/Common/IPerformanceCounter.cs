using System.Diagnostics;

namespace Ralsalia.Desktop.Common
{
    /// <summary>
    /// This interface is intended to mimic the rest of the framework PerformanceCounter.
    /// It exists in order to decouple other areas of the code from the actual library used to get the performance counter's data.
    /// In case of future change of library, the change will be only in the DesktopDotNetContainer.
    /// </summary>
    public interface IPerformanceCounter
    {
        /// <summary>
        /// See http://msdn.microsoft.com/en-us/library/system.diagnostics.performancecounter.nextvalue.aspx
        /// </summary>
        float NextValue();

        /// <summary>
        /// Identifies the counter being sampled.
        /// </summary>
        string CategoryName { get; }

        string CounterName { get; }

        string InstanceName { get; }
    }
}

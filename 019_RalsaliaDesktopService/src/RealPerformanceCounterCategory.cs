using System.Diagnostics;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// IPerformanceCounterCategory over System.Diagnostics.PerformanceCounterCategory.
    /// </summary>
    public class RealPerformanceCounterCategory : IPerformanceCounterCategory
    {
        private readonly PerformanceCounterCategory inner;

        public RealPerformanceCounterCategory(string categoryName)
        {
            inner = new PerformanceCounterCategory(categoryName);
        }

        public string[] GetInstanceNames()
        {
            return inner.GetInstanceNames();
        }
    }
}

/*
 * Declares a single method that returns instance names as a string array.
 */
namespace Ralsalia.Desktop.Service
{
    public interface IPerformanceCounterCategory
    {
        string[] GetInstanceNames();
    }
}

/*
 * Performance counter instance kinds: Server or Management.
 */
namespace Ralsalia.Common
{
    public enum PerformanceCountersInstanceType
    {
        Server,
        Management,
    };
}

/*
 * Lists time units Minutes, Hours and Days, valued 0, 1 and 2.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public enum TimeUnit
    {
        Minutes,
        Hours,
        Days
    }
}

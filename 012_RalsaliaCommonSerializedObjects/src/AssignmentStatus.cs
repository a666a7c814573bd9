/*
 * Lists an assignment's progress states with explicit values 0 to 9; PendingBiCopy takes 9, after
 * Total at 8.
 */
namespace Ralsalia.Common.SerializedObjects
{
    public enum AssignmentStatus
    {
        Pending = 0,
        Downloading = 1,
        Committing = 2,
        Done = 3,
        Blocked = 4,
        Throttled = 5,
        Rejected = 6,
        Cancelled = 7,
        Total = 8,
        PendingBiCopy = 9
    }
}

/*
 * Outcome of a bounded async queue call: completed now, or still pending.
 */
namespace Ralsalia.Common.DataStructures
{
    public enum AsyncQueueStatus
    {
        Completed,
        Pending
    }
}

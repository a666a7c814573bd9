/*
 * Result of an execution queue call; unlike AsyncQueueStatus, it can also be Rejected.
 */
namespace Ralsalia.Common.DataStructures
{
    public enum ExecutionQueueStatus
    {
        Completed,
        Pending,
        Rejected
    }
}

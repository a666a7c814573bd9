/*
 * Two-state result for an asynchronous operation: completed or still pending.
 */
namespace Ralsalia.Common.DataStructures
{
    public enum AsyncStatus
    {
        Completed,
        Pending
    }
}

/*
 * Callback for when a queue Flush request has completed.
 */
namespace Ralsalia.Common.DataStructures
{
    public delegate void OnFlushCompleted();
}

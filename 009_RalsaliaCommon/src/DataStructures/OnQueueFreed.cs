/*
 * Callback that is handed a task once queue space frees up for it.
 */
namespace Ralsalia.Common.DataStructures
{
    public delegate void OnQueueFreed<TTask>(TTask item);
}

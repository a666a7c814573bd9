/*
 * Callback signalled when an execution queue abort has completed.
 */
namespace Ralsalia.Common.DataStructures
{
    public delegate void OnAbortCompleted();
}

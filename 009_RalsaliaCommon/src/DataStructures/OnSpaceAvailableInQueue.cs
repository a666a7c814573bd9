/*
 * Callback that is told the requested size once pool space becomes available.
 */
namespace Ralsalia.Common.DataStructures
{
    public delegate void OnSpaceAvailableInQueue(long requiredSize);
}

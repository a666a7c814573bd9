/*
 * Bounded queue whose operations either complete now or return Pending and take a callback.
 */
namespace Ralsalia.Common.DataStructures
{
    public interface IBoundedAsyncQueue<T> where T : class
    {
        AsyncQueueStatus Enqueue(T item, int requiredSize, System.Action<T> spaceAvailableCallback);
        AsyncQueueStatus Dequeue(System.Action<T> callback, out T resultItem);
    }
}

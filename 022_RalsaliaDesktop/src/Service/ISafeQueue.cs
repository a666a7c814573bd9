/*
 * Declares a generic queue with Enqueue, Dequeue and Abort. The class constraint makes null a
 * valid T for Dequeue to return.
 */
namespace Ralsalia.Desktop.Service
{
    public interface ISafeQueue<T> where T : class
    {
        void Enqueue(T obj);
        T Dequeue();
        void Abort();
    }
}

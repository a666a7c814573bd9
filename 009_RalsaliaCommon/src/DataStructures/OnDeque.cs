/*
 * Callback that receives each task taken from a queue by Dequeue.
 */
namespace Ralsalia.Common.DataStructures
{
    public delegate void OnDeque<TTask>(TTask item);
}

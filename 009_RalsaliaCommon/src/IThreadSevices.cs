/*
 * Queues callbacks as work items, optionally with one typed argument.
 */
using System;
namespace Ralsalia.Common
{
    public interface IThreadSevices
    {
        void QueueWorkItem(Action callback);
        void QueueWorkItem<T>(Action<T> callback, T param);
    }
}

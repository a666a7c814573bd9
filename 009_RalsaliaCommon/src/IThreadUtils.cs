/*
 * Same shape as IThreadSevices, plus a separate entry point for anonymous work items.
 */
using System;
namespace Ralsalia.Common
{
    public interface IThreadUtils
    {
        void QueueWorkItem(Action callback);
        void QueueAnonymousWorkItem(Action callback);
        void QueueWorkItem<T>(Action<T> callback, T param);
    }
}

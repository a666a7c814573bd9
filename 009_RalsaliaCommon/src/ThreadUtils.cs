/*
 * Static entry point that forwards each queuing call to one AsyncThreading instance, created once
 * when the class is first used and shared by all callers; it adds no state or logic of its own.
 */
namespace Ralsalia.Common
{
    using System;

    public static class ThreadUtils
    {
        private static readonly IThreadUtils utils = new AsyncThreading();

        public static void QueueWorkItem(Action callback)
        {
            utils.QueueWorkItem(callback);
        }

        public static void QueueAnonymousWorkItem(Action callback)
        {
            utils.QueueAnonymousWorkItem(callback);
        }

        public static void QueueWorkItem<T>(Action<T> callback, T param)
        {
            utils.QueueWorkItem<T>(callback, param);
        }

    }
}

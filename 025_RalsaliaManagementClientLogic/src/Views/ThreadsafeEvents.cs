using System;
using System.Threading;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// Adds and removes event handlers without a lock: the field is swapped only if no other
    /// thread changed it in between, and the change is retried otherwise.
    /// </summary>
    public static class ThreadsafeEvents
    {
        public static void AddThreadsafe<T>(ref T field, T value) where T : class
        {
            Change(ref field, current => (T)(object)Delegate.Combine((Delegate)(object)current, (Delegate)(object)value));
        }

        public static void RemoveThreadsafe<T>(ref T field, T value) where T : class
        {
            Change(ref field, current => (T)(object)Delegate.Remove((Delegate)(object)current, (Delegate)(object)value));
        }

        private static void Change<T>(ref T field, Func<T, T> change) where T : class
        {
            T current = field;
            T seen;
            do
            {
                seen = current;
                current = Interlocked.CompareExchange(ref field, change(seen), seen);
            } while (current != seen);
        }
    }
}

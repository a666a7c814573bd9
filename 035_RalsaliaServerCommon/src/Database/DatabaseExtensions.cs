using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// The forms in which the queries store enum values, and splitting of id lists into chunks
    /// small enough for one IN clause.
    /// </summary>
    public static class DatabaseExtensions
    {
        public static byte ToByte(this TaskDispatcherType dispatcher)
        {
            return (byte) dispatcher;
        }

        public static short ToShort(this WorkTasks workTask)
        {
            return (short) workTask;
        }

        public static bool IsEmpty<T>(this ICollection<T> items)
        {
            return items.Count == 0;
        }

        /// <summary>
        /// The items in consecutive groups of at most size items: 4500 items in groups of 2000
        /// give groups of 2000, 2000 and 500.
        /// </summary>
        public static IEnumerable<IList<T>> Chunk<T>(this IList<T> items, int size)
        {
            for (int start = 0; start < items.Count; start += size)
            {
                yield return items.Skip(start).Take(Math.Min(size, items.Count - start)).ToList();
            }
        }
    }
}

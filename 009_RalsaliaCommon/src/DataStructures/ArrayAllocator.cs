using System;

namespace Ralsalia.Common.DataStructures
{
    /// <summary>
    /// Allocates arrays whose length comes from data (a stream length, a length field), refusing a
    /// negative length or one past what an array can hold instead of failing inside the runtime.
    /// </summary>
    public static class ArrayAllocator<T>
    {
        public static T[] Allocate(long length)
        {
            if (length < 0 || length > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException("length", length, "Invalid array length.");
            }

            return new T[length];
        }
    }
}

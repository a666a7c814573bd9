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
            ValidateAllocation(length);
            return new T[length];
        }

        public static void ValidateAllocation(long length)
        {
            if (length < 0 || length > int.MaxValue)
            {
                throw new ArrayAllocatorException(length);
            }
        }

        public static Array CreateArrayInstance(Type elementType, long length)
        {
            ValidateAllocation(length);
            return Array.CreateInstance(elementType, length);
        }
    }

    /// <summary>
    /// A length read from data that no array can have.
    /// </summary>
    public class ArrayAllocatorException : ArgumentOutOfRangeException
    {
        public ArrayAllocatorException(long length)
            : base("length", length, "Invalid array length.")
        {
        }
    }
}

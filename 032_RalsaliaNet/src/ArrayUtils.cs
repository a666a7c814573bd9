using System;

namespace Ralsalia.Common
{
    public static class ArrayUtils
    {
        /// <summary>
        /// A copy of count elements of the array, starting at offset.
        /// </summary>
        public static T[] SubArray<T>(T[] array, int offset, int count)
        {
            var result = new T[count];
            Array.Copy(array, offset, result, 0, count);
            return result;
        }
    }
}

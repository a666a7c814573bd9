/*
 * Computes the elements of one array that are absent from another, as a set difference that keeps
 * their order.
 */
using System.Collections.Generic;

namespace Ralsalia.Desktop.Common
{
    public class ArrayComparer
    {
        /// <summary>
        /// Returns all elements in <code>newArray</code> not in <code>oldArray</code>
        /// </summary>
        public static K[] SubtractArrays<K>(K[] newArray, K[] oldArray)
        {
            if (newArray == null)
            {
                return new K[0];
            }
            if (oldArray == null)
            {
                // A null old array returns the same array instance, not a copy.
                return newArray;
            }
            var result = new List<K>();
            var oldHashSet = new HashSet<K>(oldArray);
            // Example: new [1,2,2,3] with old [2] gives [1,3]. Order and repeats from newArray are
            // kept.
            foreach (var key in newArray)
            {
                if (!oldHashSet.Contains(key))
                {
                    result.Add(key);
                }
            }
            return result.ToArray();
        }
    }
}

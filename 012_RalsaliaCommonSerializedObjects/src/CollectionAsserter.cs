namespace Ralsalia.Common.SerializedObjects
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Class used to determine whether two collection of generic types are equivalent.
    /// </summary>
    public static class CollectionAsserter
    {
        /// <summary>
        /// Checks whether the two collections are equivalent.
        /// </summary>
        /// <typeparam name="TValue">The value type of the collection items.</typeparam>
        /// <param name="lhs">The left operator.</param>
        /// <param name="rhs">The right operator.</param>
        /// <returns>True if both collections contain the same item count and every item occurs equally often in both. False otherwise.</returns>
        public static bool AreEquivalent<TValue>(IEnumerable<TValue> lhs, IEnumerable<TValue> rhs)
        {
            // Equal counts plus equal occurrences of every lhs item means the same items;
            // duplicates are counted, so {a,a,b} and {a,b,b} do not match, because a occurs
            // 2 times in one and once in the other. Two nulls count as equivalent, but one null alone does not.
            return (lhs == null && rhs == null) ||
                   (lhs != null
                   && rhs != null
                   && lhs.Count() == rhs.Count()
                   && lhs.GroupBy(x => x).All(g => g.Count() == rhs.Count(y => EqualityComparer<TValue>.Default.Equals(y, g.Key))));
        }
    }
}

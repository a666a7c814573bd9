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
        /// <returns>True if both collections contain the same item count and this item count is identic to the intersection of both. False otherwise.</returns>
        public static bool AreEquivalent<TValue>(IEnumerable<TValue> lhs, IEnumerable<TValue> rhs)
        {
            // Equal counts plus an intersection as large as rhs means the same distinct items;
            // Intersect drops duplicates, so {a,a,b} and {a,b,b} do not match, because the count
            // of 2 is not 3. Two nulls count as equivalent, but one null alone does not.
            return (lhs == null && rhs == null) ||
                   (lhs != null
                   && rhs != null
                   && lhs.Count() == rhs.Count()
                   && lhs.Intersect(rhs).Count() == rhs.Count());
        }
    }
}

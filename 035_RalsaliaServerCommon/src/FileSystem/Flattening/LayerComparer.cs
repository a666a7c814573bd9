/*
 * Orders layer name strings longest first, breaking equal-length ties by descending ordinal order.
 */
namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    public static class LayerComparer
    {
        public static int Compare(string lhs, string rhs)
        {
            if (lhs.Length == rhs.Length)
            {
                return string.CompareOrdinal(rhs, lhs);
            }
            // Example: "abc" against "ab" gives 2 - 3 = -1, so "abc" sorts first.
            return rhs.Length - lhs.Length;
        }
    }
}

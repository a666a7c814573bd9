using System.Collections.Generic;
using System.Linq;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Helpers for byte arrays.
    /// </summary>
    public static class ByteArrayUtils
    {
        /// <summary>
        /// Compares byte arrays by content.
        /// </summary>
        public class ByteArrayComparer : IEqualityComparer<byte[]>
        {
            public bool Equals(byte[] left, byte[] right)
            {
                if (left == null || right == null)
                {
                    return left == right;
                }
                return left.SequenceEqual(right);
            }

            public int GetHashCode(byte[] bytes)
            {
                int hash = 17;
                foreach (byte b in bytes)
                {
                    hash = hash * 31 + b;
                }
                return hash;
            }
        }
    }
}

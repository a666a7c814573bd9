/*
 * Describes a block as a 4-byte offset and a 4-byte length, compared by value on both fields.
 */
namespace Ralsalia.Net.ChunkStore
{
    /*
     * +--------------+-------+
     * | Offset(4)    |Len(4) |
     * +--------------+-------+
     */

    internal struct ChunkStoreBlockInfo
    {
        private uint Offset { get; set; }
        private int Len { get; set; }

        /// <summary>
        /// Four offset bytes plus four length bytes, as in the layout above.
        /// </summary>
        public static ushort Size { get { return 8; } }

        public override string ToString()
        {
            return IsNull
                       ? "[null]"
                       : string.Format("[offset={0}, len={1}]",
                                       Offset,
                                       Len);
        }

        /// <summary>
        /// Only offset 0 together with length 0 counts as null.
        /// </summary>
        private bool IsNull { get { return Offset == 0 && Len == 0; } }

        private bool Equals(ChunkStoreBlockInfo obj) { return Offset == obj.Offset && Len == obj.Len; }

        public override bool Equals(object obj)
        {
            // A null argument or any other boxed type returns false before the unboxing cast.
            if (obj == null || obj.GetType() != typeof(ChunkStoreBlockInfo))
            {
                return false;
            }
            return Equals((ChunkStoreBlockInfo)obj);
        }

        /// <summary>
        /// Length 2 and offset 10 hash to 2*397+10 = 804; unchecked lets large values wrap into int
        /// without throwing.
        /// </summary>
        public override int GetHashCode() { return unchecked((int)(Len * 397 + (long)Offset)); }

        public static bool operator ==(ChunkStoreBlockInfo left, ChunkStoreBlockInfo right) { return left.Equals(right); }

        public static bool operator !=(ChunkStoreBlockInfo left, ChunkStoreBlockInfo right) { return !left.Equals(right); }
    }
}

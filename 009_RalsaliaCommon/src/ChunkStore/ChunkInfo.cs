/*
 * Describes one chunk of a file: its signature, offset, length and a mutable hit flag, with value
 * equality over all four. The shared ZeroChunkInfo default has an empty signature, zero offset and
 * length, and is marked as hit. The copy constructor wraps the source hash in a new Signature but
 * always starts unhit.
 */
using System;
using System.Text;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.ChunkStore
{
    public class ChunkInfo
    {
        // defaults
        public static readonly ChunkInfo ZeroChunkInfo = new ChunkInfo(Signature.EmptySignature, 0, 0, true);

        public const int ChunkInfoLength = 29;

        public ChunkInfo(ChunkInfo copy)
        {
            Hash = new Signature(copy.Hash);
            Offset = copy.Offset;
            Length = copy.Length;
            // Because IsHit is cleared, a copy of a hit chunk does not compare equal to its source
            // under Equals.
            IsHit = false; // important
        }

        public ChunkInfo(Signature signature, long offset, int length, bool isHit)
        {
            Hash = signature;
            Offset = offset;
            Length = length;
            IsHit = isHit;
        }
        
        /// <summary>
        /// Signature of the chunk.
        /// </summary>
        public Signature Hash { get; private set; }

        /// <summary>
        /// Offset of chunk in file.
        /// </summary>
        public long Offset { get; private set; }

        /// <summary>
        /// Chunk length.
        /// </summary>
        public int Length { get; private set; }

        /// <summary>
        /// Is chunk hit.
        /// </summary>
        public bool IsHit { get; set; }
        
        #region Equals

        public bool Equals(ChunkInfo other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // IsHit is mutable yet takes part in both Equals and GetHashCode. Changing it on an
            // instance held as a dictionary key or set member makes that entry unfindable.
            return Equals(other.Hash, Hash) && other.Offset == Offset && other.Length == Length && other.IsHit.Equals(IsHit);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type test means an instance of a subclass never equals a plain ChunkInfo.
            if (obj.GetType() != typeof(ChunkInfo)) return false;
            return Equals((ChunkInfo)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null signature contributes 0. The 397 multiplier runs in an unchecked block so
                // overflow wraps instead of throwing.
                int result = Hash.IsNull ? 0 : Hash.GetHashCode();
                result = (result * 397) ^ Offset.GetHashCode();
                result = (result * 397) ^ Length;
                result = (result * 397) ^ IsHit.GetHashCode();
                return result;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(64);
            sb.Append("[hash=" ).Append(Hash);
            sb.Append(",offset=").Append(Offset);
            sb.Append(",size=").Append(Length);
            sb.Append(",hit=").Append(IsHit);
            sb.Append( "]");
            return sb.ToString();
        }

        #endregion
    }
}

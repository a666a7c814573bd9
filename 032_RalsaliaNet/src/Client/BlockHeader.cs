/*
 * Carries a transmit data type, an id and a last-block flag. Equality, hashing and text form are
 * all built from those three fields, so two instances with equal values are interchangeable.
 */
using System;

namespace Ralsalia.Net.Client
{
    [Serializable]
    public class BlockHeader
    {
        /// <summary>
        /// Shared marker with type EndOfData, no id and the last flag set. It compares equal to any
        /// header holding the same three values.
        /// </summary>
        public static readonly BlockHeader EndOfDataBlock = new BlockHeader(XmitDataType.EndOfData, null, true);

        public XmitDataType Type { get; set; }

        public string Id { get; set; }

        public bool LastBlockForId { get; set; }

        public BlockHeader()
        {
        }

        public BlockHeader(XmitDataType type, string id, bool lastBlockForId)
        {
            Id = id;
            LastBlockForId = lastBlockForId;
            Type = type;
        }

        public bool Equals(BlockHeader obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return Equals(obj.Type, Type) && Equals(obj.Id, Id) && obj.LastBlockForId.Equals(LastBlockForId);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != typeof (BlockHeader))
            {
                return false;
            }

            return Equals((BlockHeader) obj);
        }

        /// <summary>
        /// Folds the three fields with multiplier 397 inside unchecked, so overflow wraps instead
        /// of throwing. A null Id counts as 0.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int result = Type.GetHashCode();
                result = (result*397) ^ (Id != null ? Id.GetHashCode() : 0);
                result = (result*397) ^ LastBlockForId.GetHashCode();
                return result;
            }
        }

        public override string ToString()
        {
            // EndOfDataBlock prints as [EndOfData, , last], because a null Id concatenates as
            // empty text.
            return "[" + Type + ", " + Id + (LastBlockForId ? ", last]" : "]");
        }
    }
}

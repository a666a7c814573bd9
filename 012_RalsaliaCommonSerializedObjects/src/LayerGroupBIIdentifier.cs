/*
 * Composite key made of a group id and a layer id, compared and hashed by both values.
 */
namespace Ralsalia.Common.SerializedObjects
{
    using System;

    /// <summary>
    /// Defines the Primary Key for the LayerGroupLayer table.
    /// </summary>
    public class LayerGroupBIIdentifier
    {
        private int group_id;
        private int layer_id;

        public virtual int GroupId
        {
            get { return this.group_id; }
            set { this.group_id = value; }
        }

        public virtual int LayerId
        {
            get { return this.layer_id; }
            set { this.layer_id = value; }
        }

        public override string ToString()
        {
            return string.Format("[GroupId={0}, LayerId={1}", this.GroupId, this.LayerId);
        }

        protected bool Equals(LayerGroupBIIdentifier other)
        {
            return this.group_id == other.group_id && this.layer_id == other.layer_id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact type check, so an instance of a subclass never equals a base instance even
            // when the ids match.
            if (obj.GetType() != this.GetType()) return false;
            return this.Equals((LayerGroupBIIdentifier)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes both ids so that swapped pairs usually differ: GroupId 2 with LayerId 5
                // gives 794 ^ 5 = 799, while GroupId 5 with LayerId 2 gives 1985 ^ 2 = 1987.
                // Overflow wraps inside unchecked.
                return (this.group_id * 397) ^ this.layer_id;
            }
        }
    }
}

/*
 * Holds a collection's id, name, description and filter together with its PVD and assignment sets.
 * Equality covers the id and the three strings, the hash code covers only the strings, and neither
 * looks at the two sets.
 */
namespace Ralsalia.Common.SerializedObjects
{
    using System.Collections.Generic;

    /// <summary>
    /// Serialized collection.
    /// </summary>
    public class Collection
    {
        int id;

        string name;
        string description;
        string filter;
        ICollection<Pvd> cvds;
        ICollection<Assignment> assignments;

        /// <summary>
        /// PVDs
        /// </summary>
        public virtual ICollection<Pvd> Cvds
        {
            get { return this.cvds; }
            set { this.cvds = value; }
        }

        /// <summary>
        /// Id
        /// </summary>
        public virtual CollectionId CollectionId
        {
            // Returns a new CollectionId on each read, so only Id values are kept and not
            // references, and setting stores value.Id alone.
            get { return new CollectionId(this.id); }
            set { this.id = value.Id; }
        }

        /// <summary>
        /// Assignments
        /// </summary>
        public virtual ICollection<Assignment> Assignments
        {
            get { return this.assignments; }
            set { this.assignments = value; }
        }

        /// <summary>
        /// Collection description
        /// </summary>
        public virtual string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }

        /// <summary>
        /// Collection name
        /// </summary>
        public virtual string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        /// <summary>
        /// Collection filter
        /// </summary>
        public virtual string Filter
        {
            get { return this.filter; }
            set { this.filter = value; }
        }

        /// <summary>
        /// Custom equality comparer.
        /// </summary>
        /// <param name="c1">The right operator.</param>
        /// <returns>True if both operators hold the same values. False otherwise.</returns>
        public override bool Equals(object c1)
        {
            if (c1 == null)
            {
                return false;
            }

            var right = c1 as Collection;
            if (right == null)
            {
                return false;
            }

            // Cvds and Assignments are left out, so two collections with the same id and texts are
            // equal whatever they contain, and strings compare by value.
            return this.id == right.id &&
                   this.Name == right.Name &&
                   this.Description == right.Description &&
                   this.Filter == right.Filter;
        }

        /// <summary>
        /// Overridden hashcode calculator.
        /// </summary>
        /// <returns>The hashcode.</returns>
        public override int GetHashCode()
        {
            unchecked
            {
                // The id is left out of the hash, which still agrees with Equals, since equal
                // collections have equal names, descriptions and filters.
                int result = this.Name.GetHashCode();
                // Each non-null part is folded in as (result * 397) ^ part hash and wraps on
                // overflow inside unchecked; a null Description or Filter leaves result as it is,
                // so with both null the result is just Name's hash.
                result = (this.Description != null) ? (result * 397) ^ this.Description.GetHashCode() : result;
                result = (this.Filter != null) ? (result * 397) ^ this.Filter.GetHashCode() : result;
                return result;
            }
        }
    }
}

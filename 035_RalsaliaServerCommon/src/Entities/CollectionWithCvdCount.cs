using System;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities {
    /// <summary>
    /// This class represents a CVD collection.
    /// </summary>
    public class CollectionWithCvdCount {
        private int id;
        private string name;
        private string description;
        private long cvdCount;
        private string filter;

        /// <summary>
        /// The id of the CVD collection.
        /// </summary>
        public virtual CollectionId CollectionId {
            get {
                // Only the numeric Id is stored, and each read returns a new CollectionId.
                return new CollectionId(id);
            }
            set {
                id = value.Id;
            }
        }

        public virtual string Description {
            get {
                return description;
            }
            set {
                description = value;
            }
        }

        /// <summary>
        /// The name of the CVD collection.
        /// </summary>
        public virtual string Name {
            get {
                return name;
            }
            set {
                name = value;
            }
        }

        /// <summary>
        /// The CVD collection number of CVDs.
        /// </summary>
        public virtual long CvdCount {
            get {
                return cvdCount;
            }
            set {
                this.cvdCount = value;
            }
        }

        /// <summary>
        /// The CVD collection CVD selection filter.
        /// </summary>
        public virtual string Filter {
            get {
                return filter;
            }
            set {
                filter = value;
            }
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <returns>
        /// true if the specified object  is equal to the current object; otherwise, false.
        /// </returns>
        /// <param name="c1">The object to compare with the current object. </param>
        public override bool Equals(Object c1) {
            if (c1 == null)
                return false;

            // The as cast accepts derived types too, unlike the exact-type checks in the other
            // entities here.
            CollectionWithCvdCount c2 = c1 as CollectionWithCvdCount;
            if (c2 == null)
                return false;

            // Compares all five fields, using string == for the text. Two null names or filters
            // count as equal, and a different CvdCount makes two collections unequal.
            return c2.id == id && c2.Name == Name && c2.Description == Description && c2.CvdCount == CvdCount && c2.Filter == Filter;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode() {
            return id.GetHashCode();
        }
    }
}

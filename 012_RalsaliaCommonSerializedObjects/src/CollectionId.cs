/*
 * Wraps an integer collection id in an object that XML serialization writes as an attribute and
 * that compares, hashes and prints by that integer alone. Parse and the int constructor both store
 * the given value, while the parameterless constructor leaves Id at zero; XmlSerializer needs that
 * constructor to create an instance before it sets the property.
 */
#pragma warning disable 1591

namespace Ralsalia.Common.SerializedObjects {
    /// <summary>
    /// Identifier of a collection.
    /// </summary>
    [global::System.SerializableAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("code")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    public class CollectionId
    {
        
        private int idField;
        
        /// <remarks/>
        [global::System.Xml.Serialization.XmlAttributeAttribute()]
        public int Id
        {
            get
            {
                return this.idField;
            }
            set
            {
                this.idField = value;
            }
        }

        public static CollectionId Parse(int id)
        {
            return new CollectionId(id);
        }

        public CollectionId()
        {
        }

        public CollectionId(int id)
        {
            Id = id;
        }

        /// <summary>
        /// compares with another CollectionId by id
        /// </summary>
        public bool Equals(CollectionId obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.Id == Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check means a subclass instance is never equal to a CollectionId,
            // even with the same Id, which keeps Equals symmetric.
            if (obj.GetType() != typeof (CollectionId)) return false;
            return Equals((CollectionId) obj);
        }

        /// <summary>
        /// overrides the class default Hashcode method for CollectionId
        /// </summary>
        public override int GetHashCode()
        {
            // Hashing only Id matches Equals, so two instances with Id 7 share a hash; Id is
            // settable, so changing it while the object is a dictionary key makes the entry
            // unreachable.
            return Id.GetHashCode();
        }

        /// <summary>
        /// returns the id as a string
        /// </summary>
        public override string ToString()
        {
            return Id.ToString();
        }
    }
}

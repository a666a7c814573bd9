/*
 * Pairs an image identifier with a count and gives the pair value equality, so instances compare
 * and hash by content rather than by reference.
 */
namespace Ralsalia.Management.Common
{
    using System.Xml.Serialization;
    using Ralsalia.Common.SerializedObjects;

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class BaseImageAssignedInfo
    {
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ImageIdentifier BiIdentifier { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int NumOfAssignedOrPendingCvds { get; set; }

        public bool Equals(BaseImageAssignedInfo other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Both the identifier and the count must match; the identifier goes through
            // object.Equals, so two null identifiers count as equal.
            return Equals(other.BiIdentifier, BiIdentifier) && other.NumOfAssignedOrPendingCvds == NumOfAssignedOrPendingCvds;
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
            // Requires the exact type, so an instance of a derived class never equals a
            // BaseImageAssignedInfo.
            if (obj.GetType() != typeof(BaseImageAssignedInfo))
            {
                return false;
            }
            return Equals((BaseImageAssignedInfo)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null identifier contributes 0, and the product wraps on overflow inside
                // unchecked. Example: identifier hash 10 and count 5 give (10 * 397) ^ 5 = 3970 ^
                // 5 = 3975.
                return ((this.BiIdentifier != null ? this.BiIdentifier.GetHashCode() : 0) * 397) ^ this.NumOfAssignedOrPendingCvds.GetHashCode();
            }
        }
    }
}

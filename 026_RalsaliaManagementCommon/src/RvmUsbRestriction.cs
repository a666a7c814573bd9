/*
 * Models one rule on USB device access as a data contract whose identity is its id alone. The
 * KnownType and XmlInclude attributes let RvmUsbPolicyRestriction and RvmUsbInstanceRestriction be
 * sent where the base type is declared, under both DataContractSerializer and XmlSerializer. The
 * two subclasses add no members and differ only by type. Each can be built from any restriction
 * through the copying constructor.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// Represents an instance of restriction on usb devices' access.
    /// </summary>
    [DataContract]
    [KnownType(typeof(RvmUsbPolicyRestriction))]
    [KnownType(typeof(RvmUsbInstanceRestriction))]
    [XmlInclude(typeof(RvmUsbPolicyRestriction))]
    [XmlInclude(typeof(RvmUsbInstanceRestriction))]
    public class RvmUsbRestriction : RvmObject
    {
        private long id;
        private long fkId;
        private string name;
        /// <summary>
        /// This field is nullable, so an unset value stays distinct from false; like the three ids
        /// below it, it takes no part in equality or hashing.
        /// </summary>
        private bool? allow;
        private long? classId;
        private long? vendorId;
        private long? productId;
        
        /// <summary>
        /// Copies all seven values by reading the source's virtual properties; a null source throws
        /// NullReferenceException on the first read.
        /// </summary>
        public RvmUsbRestriction(RvmUsbRestriction rs)
        {
            id = rs.Id;
            fkId = rs.FkId;
            name = rs.Name;
            allow = rs.Allow;
            classId = rs.ClassId;
            vendorId = rs.VendorId;
            productId = rs.ProductId;
        }
        
        public RvmUsbRestriction()
        {
        }
        
        #region Properties

        [DataMember]
        public virtual long Id
        {
            get { return id; }
            set { id = value; }
        }
        [DataMember]
        public virtual long FkId
        {
            get { return fkId; }
            set { fkId = value; }
        }
        [DataMember]
        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }
        [DataMember]
        public virtual bool? Allow
        {
            get { return allow; }
            set { allow = value; }
        }
        [DataMember]
        public virtual long? ClassId
        {
            get { return classId; }
            set { classId = value; }
        }
        [DataMember]
        public virtual long? VendorId
        {
            get { return vendorId; }
            set { vendorId = value; }
        }
        [DataMember]
        public virtual long? ProductId
        {
            get { return productId; }
            set { productId = value; }
        }

        #endregion
        
        public virtual bool Equals(RvmUsbRestriction other)
        {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Identity is the id alone, so two restrictions with id 5 but different names or Allow
            // values are equal.
            return other.id == id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Only an argument of exactly this type reaches the id comparison; an argument of a
            // derived type is equal only when it is the same reference.
            if (obj.GetType() != typeof(RvmUsbRestriction))
                return false;
            return Equals((RvmUsbRestriction)obj);
        }

        public override int GetHashCode()
        {
            // Hashes only the id, in line with Equals, so restrictions that compare equal always
            // share a hash code.
            return id.GetHashCode();
        }
    }

    [DataContract]
    public class RvmUsbInstanceRestriction : RvmUsbRestriction
    {
        /// <summary>
        /// Lets a restriction of any of the three types be recast as an instance restriction with
        /// the same values.
        /// </summary>
        public RvmUsbInstanceRestriction(RvmUsbRestriction rs)
            : base(rs)
        {
        }

        public RvmUsbInstanceRestriction()
        {
        }
    }

    [DataContract]
    public class RvmUsbPolicyRestriction : RvmUsbRestriction
    {
        /// <summary>
        /// Lets a restriction of any of the three types be recast as a policy restriction with the
        /// same values.
        /// </summary>
        public RvmUsbPolicyRestriction(RvmUsbRestriction rs)
            : base(rs)
        {
        }

        public RvmUsbPolicyRestriction()
        {
        }
    }
}

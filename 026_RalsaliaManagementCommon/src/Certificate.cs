/*
 * Describes a stored certificate for data-contract transfer: identifiers, subject and issuer text,
 * validity dates, the payload and its thumbprint. Two instances are equal only when both ID and
 * Thumbprint match, while the hash uses ID alone, so equal objects always get equal hash codes.
 * Records sharing an ID but with different thumbprints land in the same hash bucket yet stay
 * unequal.
 */
using System;
using System.Runtime.Serialization;

namespace Ralsalia.Management.Common
{
    [DataContract]
    public class Certificate
    {
        private long id;
        [DataMember]
        public virtual long ID
        {
            get { return id; }
            set { id = value; }
        }
        private string name;
        [DataMember]
        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }
        private string subject;
        [DataMember]
        public virtual string Subject
        {
            get { return subject; }
            set { subject = value; }
        }
        private string issuedBy;
        [DataMember]
        public virtual string IssuedBy
        {
            get { return issuedBy; }
            set { issuedBy = value; }
        }
        /// <summary>
        /// Backing field for ActivationDate, whose property is declared after Thumbprint.
        /// </summary>
        private DateTime activationDate;
        private DateTime expirationDate;
        [DataMember]
        public virtual DateTime ExpirationDate
        {
            get { return expirationDate; }
            set { expirationDate = value; }
        }
        private string payload;
        [DataMember]
        public virtual string Payload
        {
            get { return payload; }
            set { payload = value; }
        }
        private string thumbprint;
        [DataMember]
        public virtual string Thumbprint
        {
            get { return thumbprint; }
            set { thumbprint = value; }
        }
        [DataMember]
        public virtual DateTime ActivationDate
        {
            get { return activationDate; }
            set { activationDate = value; }
        }

        #region Equality members

        public override string ToString()
        {
            // Omits Payload; the other fields all print, with dates in the current culture's
            // format.
            return string.Format("[id={0}, name={1}, subject={2}, issuedBy={3}, thumbprint={4}, activationDate={5}, expirationDate={6}]", id, name, subject, issuedBy, thumbprint, activationDate, expirationDate);
        }

        public virtual bool Equals(Certificate other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // For example ID 5 with thumbprint "AB" equals ID 5 with "AB" but not ID 5 with "CD";
            // Name, dates and Payload are ignored.
            return other.id == id && other.thumbprint == thumbprint;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact-type check: subclass instances never compare equal through this overload.
            if (obj.GetType() != typeof(Certificate)) return false;
            return Equals((Certificate)obj);
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }
        #endregion
    }
}

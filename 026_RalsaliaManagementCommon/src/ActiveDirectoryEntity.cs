/*
 * Holds one directory account or group as a data contract, with every field behind a virtual
 * property and RvmObject as its empty base. Identity rests on Sid alone: Equals and GetHashCode
 * ignore ID, Name, Guid and every other field. So two records with the same Sid but different IDs
 * count as the same entity, and Sid must be set before an instance is hashed or compared in a
 * collection.
 */
using System;
using System.Runtime.Serialization;

namespace Ralsalia.Management.Common
{
    [DataContract]
    public class ActiveDirectoryEntity : RvmObject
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
        private string sid;
        [DataMember]
        public virtual string Sid
        {
            get { return sid; }
            set { sid = value; }
        }
        private Guid guid;
        [DataMember]
        public virtual Guid Guid
        {
            get { return guid; }
            set { guid = value; }
        }
        private string username;
        [DataMember]
        public virtual string Username
        {
            get { return username; }
            set { username = value; }
        }
        private string description;
        [DataMember]
        public virtual string Description
        {
            get { return description; }
            set { description = value; }
        }
        private string domainName;
        [DataMember]
        public virtual string DomainName
        {
            get { return domainName; }
            set { domainName = value; }
        }
        private bool isGroup;
        [DataMember]
        public virtual bool IsGroup
        {
            get { return isGroup; }
            set { isGroup = value; }
        }
        private bool obsolete;
        [DataMember]
        public virtual bool Obsolete
        {
            get { return obsolete; }
            set { obsolete = value; }
        }

        #region Equality members

        public override string ToString()
        {
            // Formats every field in a fixed bracketed order; null strings print as empty text.
            return string.Format("[id={0}, name={1}, guid={2}, sid={3}, username={4}, description={5}, domainName={6}, isGroup={7}, obsolete={8}]", id, name, guid, sid, username, description, domainName, isGroup, obsolete);
        }

        public virtual bool Equals(ActiveDirectoryEntity other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Equality is by Sid only: two instances with Sid "S-1" are equal even if one has ID 1
            // and the other ID 7, and two instances whose Sids are both null are also equal.
            return other.sid == sid;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type, so an instance of any subclass is never equal to a
            // base instance through this overload.
            if (obj.GetType() != typeof (ActiveDirectoryEntity)) return false;
            return Equals((ActiveDirectoryEntity) obj);
        }

        public override int GetHashCode()
        {
            // Calls GetHashCode on sid directly, so a null Sid throws NullReferenceException here.
            var result = sid.GetHashCode();
            return result;
        }
        #endregion
    }
}

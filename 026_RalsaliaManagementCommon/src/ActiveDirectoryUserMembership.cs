/*
 * Pairs one user entity with one group entity under its own Id, recording a single membership
 * link.
 */
using System.Runtime.Serialization;

namespace Ralsalia.Management.Common
{
    [DataContract]
    public class ActiveDirectoryUserMembership
    {
        private long id;
        public virtual long Id
        {
            get { return id; }
            set { id = value; }
        }
        private ActiveDirectoryEntity user;
        public virtual ActiveDirectoryEntity User
        {
            get { return user; }
            set { user = value; }
        }
        private ActiveDirectoryEntity group;
        public virtual ActiveDirectoryEntity Group
        {
            get { return group; }
            set { group = value; }
        }

        public override string ToString()
        {
            // Nested entities print through ActiveDirectoryEntity.ToString; a null user or group
            // prints as empty text.
            return string.Format("[Id={0}, user={1}, group={2}]", Id, user, group);
        }
    }
}

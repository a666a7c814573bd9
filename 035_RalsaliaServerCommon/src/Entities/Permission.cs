/*
 * Describes a permission belonging to a role, storing both ids as ints and wrapping them in
 * PermissionId and RoleId objects on each read. Equality and hashing use only the role id and
 * name, not the permission's own id.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities {
    /// <summary>
    /// This class represents a role permission.
    /// </summary>
    public class Permission {
        private int id;
        private int roleId;
        private string name;

        /// <summary>
        /// The Id of the permission.
        /// </summary>
        public virtual PermissionId ID {
            get {
                return new PermissionId(id);
            }
            set {
                id = value.Id;
            }
        }

        /// <summary>
        /// The Id of the role that contains the permission.
        /// </summary>
        public virtual RoleId RoleId {
            get {
                return new RoleId(roleId);
            }
            set {
                roleId = value.Id;
            }
        }

        /// <summary>
        /// The name of the permission.
        /// </summary>
        public virtual string Name {
            get {
                return name;
            }
            set {
                name = value;
            }
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Requiring the exact type keeps subclasses from comparing equal to a Permission.
            if (obj.GetType() != typeof(Permission))
                return false;
            return Equals((Permission)obj);
        }

        private bool Equals(Permission other) {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Two permissions with different ids but the same role and name are equal, so a set
            // keeps only one of them.
            return other.roleId == roleId && Equals(other.name, name);
        }

        public override int GetHashCode() {
            unchecked {
                // For role id 5 and a null name the hash is 5 * 397 ^ 0 = 1985.
                int result = roleId;
                result = (result * 397) ^ (name != null ? name.GetHashCode() : 0);
                return result;
            }
        }
    }
}

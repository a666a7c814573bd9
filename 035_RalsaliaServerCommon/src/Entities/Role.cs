using System;
using System.Collections.Generic;

using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities {
    /// <summary>
    /// This class represents a role.
    /// </summary>
    public class Role {
        private int id;
        private string name;
        private string description;
        /// <summary>
        /// Holds whatever collection is assigned, with no copy. It is null until set.
        /// </summary>
        private ICollection<Permission> permissions;
        private bool fixedRole;

        /// <summary>
        /// The Id of the role.
        /// </summary>
        public virtual RoleId RoleId {
            get {
                return new RoleId(id);
            }
            set {
                id = value.Id;
            }
        }

        /// <summary>
        /// The name of the role.
        /// </summary>
        public virtual String Name {
            get {
                return name;
            }
            set {
                name = value;
            }
        }

        /// <summary>
        /// The description of the role.
        /// </summary>
        public virtual string Description {
            get {
                return description;
            }
            set {
                description = value;
            }
        }

        /// <summary>
        /// The permissions of the role.
        /// </summary>
        public virtual ICollection<Permission> Permissions {
            get {
                return permissions;
            }
            set {
                permissions = value;
            }
        }

        /// <summary>
        /// Whether the role is a fixed role and cannot be modified by the user.
        /// </summary>
        public virtual bool FixedRole {
            get {
                return fixedRole;
            }
            set {
                fixedRole = value;
            }
        }

        public override bool Equals(object obj) {
            // Any Role, including a derived type, goes to the typed comparison. Anything else
            // falls back to reference equality and so is never equal.
            Role role = obj as Role;
            if (role != null) {
                return Equals(role);
            }
            return base.Equals(obj);
        }

        private bool Equals(Role other) {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Equality rests on id, name and description only. Permissions and FixedRole affect
            // neither equality nor the hash.
            return other.id == id && Equals(other.name, name) && Equals(other.description, description);
        }

        public override int GetHashCode() {
            unchecked {
                // For example, id=2 with null name and description gives 2*397 = 794, then 794*397
                // = 315218.
                int result = id;
                result = (result * 397) ^ (name != null ? name.GetHashCode() : 0);
                result = (result * 397) ^ (description != null ? description.GetHashCode() : 0);
                return result;
            }
        }
    }
}

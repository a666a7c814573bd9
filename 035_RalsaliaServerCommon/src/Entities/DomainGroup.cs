using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities {
    /// <summary>
    /// This class represents a Domain Group.
    /// <para>A Domain Group is a group of users selected from a specific domain.</para>
    /// <para>Domain Groups can be assigned roles, a role that is assigned to a Domain Group grants access
    /// to members of that group based on the permissions it contains.</para>
    /// </summary>
    public class DomainGroup {
        private string name;
        private Role role;
        private int id;

        /// <summary>
        /// The Id of the Domain Group.
        /// </summary>
        public virtual GroupId GroupId {
            get {
                return new GroupId(id);
            }
            set {
                id = value.Id;
            }
        }

        /// <summary>
        /// The Id of the role associated with the Domain Group.
        /// </summary>
        public virtual RoleId RoleId {
            get {
                // Reads through the role, so a DomainGroup with no role set throws
                // NullReferenceException here.
                return role.RoleId;
            }
            set {
                // Replaces the whole role with a bare Role that carries only the id. Name,
                // description and permissions of any role set earlier are dropped.
                this.role = new Role { RoleId = value };
            }
        }

        /// <summary>
        /// The name of the Domain Group.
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
        /// The role that is assocciated with the Domain Group.
        /// </summary>
        public virtual Role Role {
            get {
                return role;
            }
            set {
                role = value;
            }
        }
    }
}

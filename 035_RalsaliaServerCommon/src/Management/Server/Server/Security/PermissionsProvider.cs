using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Entities;

namespace Ralsalia.Server.Common.Management.Server.Server.Security
{
    /// <summary>
    /// The roles and their permissions, read from the database once and kept, keyed by RoleId,
    /// until ReloadPermissions; changes are written through the permissions store and then read
    /// again.
    /// </summary>
    public class PermissionsProvider : IPermissionsProvider
    {
        private readonly Database.IStorage storage;
        private readonly Database.IManagementStorageOperations operations;
        private readonly IPermissionsStore permissionsStore;
        private readonly object padlock = new object();
        private IDictionary<RoleId, Role> roles;

        public PermissionsProvider(Database.IStorage storage, Database.IManagementStorageOperations operations, IPermissionsStore permissionsStore)
        {
            this.storage = storage;
            this.operations = operations;
            this.permissionsStore = permissionsStore;
        }

        private IDictionary<RoleId, Role> Roles
        {
            get
            {
                lock (padlock)
                {
                    if (roles == null)
                    {
                        ReloadPermissions();
                    }
                    return roles;
                }
            }
        }

        public void ReloadPermissions()
        {
            IList<Role> stored = storage.RunQuery<IList<Role>>(s => operations.ListRoles(s, true).ToList());
            lock (padlock)
            {
                roles = stored.ToDictionary(r => r.RoleId);
            }
        }

        public IList<Role> GetRolesByPermission(string permission)
        {
            return Roles.Values.Where(r => r.Permissions.Any(p => p.Name == permission)).ToList();
        }

        /// <summary>
        /// Every known permission, granted or not; a role not known grants none.
        /// </summary>
        public PermissionsListInfo GetPermissionsByRole(Role role)
        {
            Role stored;
            Roles.TryGetValue(role.RoleId, out stored);
            var permissions = new PermissionsListInfo();
            foreach (string name in RalsaliaPermissions.PermissionsNames)
            {
                permissions.SetPermission(name, stored != null && stored.Permissions.Any(p => p.Name == name));
            }
            return permissions;
        }

        public IList<Role> GetRoles()
        {
            return Roles.Values.ToList();
        }

        public void SetRolePermissions(RoleId roleId, PermissionsListInfo permissionsList)
        {
            permissionsStore.SetRolePermissions(new Role { RoleId = roleId }, permissionsList, null);
            ReloadPermissions();
        }
    }
}

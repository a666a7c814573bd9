using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;

namespace Ralsalia.Server.Common.Management.Server.Server.Security
{
    /// <summary>
    /// The roles and the permissions they grant, kept in the database: a role grants a permission
    /// when a Permission row of that name belongs to it. A removed role's cached membership answers
    /// are dropped.
    /// </summary>
    public class PermissionsStore : IPermissionsStore
    {
        private readonly IStorage storage;
        private readonly IManagementStorageOperations operations;
        private readonly IActiveDirectoryAutenticatorCache cache;

        public PermissionsStore(IStorage storage, IManagementStorageOperations operations, IActiveDirectoryAutenticatorCache cache)
        {
            this.storage = storage;
            this.operations = operations;
            this.cache = cache;
        }

        public IList<Role> GetRolesByPermission(string permission)
        {
            return storage.RunQuery<IList<Role>>(s => operations.ListRoles(s, true)
                .Where(r => r.Permissions.Any(p => p.Name == permission)).ToList());
        }

        public RoleId AddRole(string name, string description)
        {
            return storage.RunUpdate(s => operations.AddRole(name, description, s));
        }

        public void RemoveRole(Role role, IAuthenticator authenticator)
        {
            storage.RunUpdate(s => operations.RemoveRole(s, role.RoleId));
            cache.ClearByRole(role.Name);
        }

        /// <summary>
        /// The role ends up granting exactly the permissions the list sets.
        /// </summary>
        public void SetRolePermissions(Role role, PermissionsListInfo permissionsList, IAuthenticator authenticator)
        {
            storage.RunUpdate(s =>
                {
                    var current = operations.GetRole(s, role.RoleId, true).Permissions.ToList();
                    foreach (var permission in current.Where(p => !permissionsList.GetPermission(p.Name)))
                    {
                        operations.DeletePermission(s, permission.ID);
                    }
                    foreach (var name in RalsaliaPermissions.PermissionsNames)
                    {
                        if (permissionsList.GetPermission(name) && current.All(p => p.Name != name))
                        {
                            operations.AddPermission(s, role.RoleId, name);
                        }
                    }
                });
        }

        public void UpdateRoleInfo(Role role, string name, string description)
        {
            storage.RunUpdate(s =>
                {
                    var stored = operations.GetRole(s, role.RoleId, false);
                    stored.Name = name;
                    stored.Description = description;
                    s.Update(stored);
                });
        }
    }
}

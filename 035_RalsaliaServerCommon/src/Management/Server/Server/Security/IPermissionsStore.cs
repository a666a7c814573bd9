/*
 * Declares two role and permission contracts. A provider finds roles by permission, lists roles,
 * reloads permissions, and reads or sets permissions by role. A store adds, removes and renames
 * roles and sets their permissions. The store's removal and permission setting each take an
 * authenticator as well.
 */
using System.Collections.Generic;
using log4net;
using Ralsalia.Common;
using Ralsalia.Management.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Management.Server.Server.Security.Authentication;

namespace Ralsalia.Server.Common.Management.Server.Server.Security
{
    public interface IPermissionsProvider
    {
        IList<Role> GetRolesByPermission(string permission);
        void ReloadPermissions();
        PermissionsListInfo GetPermissionsByRole(Role role);
        IList<Role> GetRoles();
        void SetRolePermissions(RoleId roleId, PermissionsListInfo permissionsList);
    }

    public interface IPermissionsStore
    {
        IList<Role> GetRolesByPermission(string permission);
        RoleId AddRole(string name, string description);
        void RemoveRole(Role role, IAuthenticator authenticator);
        void SetRolePermissions(Role role, PermissionsListInfo permissionsList, IAuthenticator authenticator);
        void UpdateRoleInfo(Role role, string name, string description);
    }
}

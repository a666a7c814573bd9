/*
 * Roles grid. Edits raise PermissionChanged with the role and the permission name, and
 * SetPermission writes a value back.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Management.Common;

namespace Management.ClientCommon.Controls
{
    public interface IRolesViewControl : IContainerWithToolbarControl, IContainerControl
    {
        IList<RoleInfo> Roles { get; set; }

        bool AllowEdit { get; set; }

        event Action<RoleInfo, string> PermissionChanged;

        void SetPermission(RoleInfo role, string permissionName, bool value);
    }
}

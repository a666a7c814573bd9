using System;
using System.Collections.Generic;
using Management.ClientCommon.Windows;
using Management.ClientCommon.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// View contract for the roles page. It is not typed on a list item. The role, save, restore,
    /// edit and delete actions pass the view itself, so handlers read Roles and the selection from
    /// it. PermissionChanged reports the role and the permission name, and SetPermission writes the
    /// value back by the same name. Role changes are held in the view until SaveRolesAction is
    /// raised. RebuildRolesTree redraws the tree from the list it is given.
    /// </summary>
    public interface IRoleListView : ITreeNodeView
    {
        /// <summary>
        /// Occurs when the add role button is clicked.
        /// </summary>
        event Action<IRoleListView> AddRoleAction;

        /// <summary>
        /// Occurs when the save role button is clicked.
        /// </summary>
        event Action<IRoleListView> SaveRolesAction;

        /// <summary>
        /// Occurs when the restore admin button is clicked.
        /// </summary>
        event Action<IRoleListView> RestoreRolesAction;

        /// <summary>
        /// Occurs when the edit role button or menu item is clicked.
        /// </summary>
        event Action<IRoleListView> EditRoleAction;

        /// <summary>
        /// Occurs when the delete role button or menu item is clicked.
        /// </summary>
        event Action<IRoleListView> DeleteRoleAction;

        /// <summary>
        /// Occurs when the a permission is clicked in the UI.
        /// </summary>
        event Action<RoleInfo, string> PermissionChanged;

        /// <summary>
        /// Rebulids the UI roles tree.
        /// </summary>
        /// <param name="roleInfos">Role infos list.</param>
        void RebuildRolesTree(System.Collections.Generic.IList<RoleInfo> roleInfos);

        /// <summary>
        /// Creates add role window.
        /// </summary>
        /// <returns>An implementation of <see cref="IAddRoleWindow"/>.</returns>
        IAddRoleWindow CreateAddRoleWindow();

        /// <summary>
        /// Creates edit role window.
        /// </summary>
        /// <param name="roleInfo">The role which should be edited.</param>
        /// <returns>An implementation of <see cref="IEditRoleWindow"/>.</returns>
        IEditRoleWindow CreateEditRoleWindow(RoleInfo roleInfo);

        /// <summary>
        /// Creates the role selection window.
        /// </summary>
        /// <returns></returns>
        IRoleSelectionWindow CreateRoleSelectionWindow(string windowCaption, string windowTitle, string windowDescription, string comboLable);


        /// <summary>
        /// Gets or sets the roles list.
        /// </summary>
        System.Collections.Generic.IList<RoleInfo> Roles { get; set; }

        /// <summary>
        /// Sets a permission for a role.
        /// </summary>
        /// <param name="role">The role to set the permission for.</param>
        /// <param name="permissionName">The permission to set.</param>
        /// <param name="value">The permission value.</param>
        void SetPermission(RoleInfo role, string permissionName, bool value);
    }
}

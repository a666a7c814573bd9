/*
 * Lets an administrator see roles with their permission flags, edit those flags in place, and add,
 * rename or delete roles through the management API. The handlers attached in the constructor
 * drive all of this. Each server call goes through ASyncInvoke, and add, edit and delete all
 * finish by reloading the list through OnRebuildView. The valueChanged flag records unsaved
 * permission edits. VerifyChange asks the user before any action that would reload and drop those
 * edits, and OnHide offers to save them. view.Roles holds the last loaded list and feeds both
 * saving and the role pickers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Management.ClientCommon;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class RoleListPresenter : AbstractPresenter
    {
        private readonly IRoleListView view;
        private readonly IManagementApi api;

        /// <summary>
        /// Maps a permission name to the permissions that must also be switched on when it is
        /// turned on; PermissionChanged only reads it.
        /// </summary>
        private readonly Dictionary<string, string[]> permissionsDependency =
            new Dictionary<string, string[]>();
        /// <summary>
        /// Set by any permission edit and cleared once edits are saved, restored, or the user
        /// agrees to go on without saving; while it is true, reload actions prompt first.
        /// </summary>
        private bool valueChanged;

        /// <summary>
        /// The server address and snap-in are taken from the view's environment, so the view must
        /// already have one.
        /// </summary>
        public RoleListPresenter(IRoleListView view, IManagementApi api) : base(view.ViewEnvironment.ServerIP, view.ViewEnvironment.Snapin)
        {
            this.view = view;
            this.api = api;

            // Action buttons
            view.AddRoleAction += AddNewRole;
            view.SaveRolesAction += SaveRoles;
            view.RestoreRolesAction += RestoreRoles;
            view.EditRoleAction += EditRole;
            view.DeleteRoleAction += DeleteRole;

            // Permissions view outsiders
            view.PermissionChanged += PermissionChanged;
            // base onlines
            view.Hide += OnHide;
            view.Show += OnShow;
            view.RefreshAction += OnRebuildView;
        }

        /// <summary>
        /// Detaches exactly the handlers the constructor attached; a handler added there must also
        /// be removed here, or the view keeps calling a closed presenter.
        /// </summary>
        public override void Close()
        {
            // Action buttons
            view.AddRoleAction -= AddNewRole;
            view.SaveRolesAction -= SaveRoles;
            view.RestoreRolesAction -= RestoreRoles;
            view.EditRoleAction -= EditRole;
            view.DeleteRoleAction -= DeleteRole;
            // Permissions view outsiders
            view.PermissionChanged -= PermissionChanged;
            // base onlines
            view.Hide -= OnHide;
            view.Show -= OnShow;
            view.RefreshAction -= OnRebuildView;

            base.Close();
        }

        /// <summary>
        /// Marks edits unsaved, then cascades only when the permission is now on and has an entry
        /// in permissionsDependency; e.g. if "A" maps to {"B","C"}, enabling A on a role sets B and
        /// C to true through the view, while disabling A changes nothing else.
        /// </summary>
        private void PermissionChanged(RoleInfo role, string permissionName)
        {
            valueChanged = true;
            string[] permissions;
            // if value changed to true
            if (
                !role.PermissionsList.GetPermission(permissionName) ||
                !permissionsDependency.TryGetValue(permissionName, out permissions))
            {
                return;
            }
            // Depended permissions should be changed a well!
            foreach (var permission in permissions)
            {
                view.SetPermission(role, permission, true);
            }
        }

        private void DeleteRole(IRoleListView obj)
        {
            if (!VerifyChange())
            {
                return;
            }
            // Cleared before the dialog so the reload after deletion does not prompt again; it
            // stays cleared even if the dialog is cancelled.
            valueChanged = false;
            var window = view.CreateRoleSelectionWindow(
                ManagementStrings.DeleteRole(),
                ManagementStrings.DeleteRole(),
                ManagementStrings.SelectARoleToDelete(),
                ManagementStrings.RoleToDelete());
            // Fixed roles are filtered out, so they can never be picked for deletion or editing.
            var roles = GetEditableRoles();
            window.Roles = roles;
            var showDialog = Snapin.ShowDialog(window);
            // ShowDialog gives a nullable bool, so anything but true, or confirming with no role
            // picked, ends here.
            if (showDialog != true || window.SelectedRole == null)
            {
                return;
            }
            var selectedRole = window.SelectedRole;
            ASyncInvoke(() => api.RemoveRole(selectedRole.RoleId), OnRebuildView);
        }

        private IList<RoleInfo> GetEditableRoles()
        {
            return view.Roles.Where(roleInfo => !roleInfo.IsFixedRole).ToList();
        }

        /// <summary>
        /// True when nothing is unsaved or the user confirms the prompt; on false the caller must
        /// stop and leave the edits in place.
        /// </summary>
        private bool VerifyChange()
        {
            var result = !valueChanged ||
                         view.ViewEnvironment.Snapin.ShowConfirmActionMessage(
                             ManagementStrings.PermissionsYouChangedWereNotSaved(), ManagementStrings.Save());
            return result;
        }

        private void EditRole(IRoleListView obj)
        {
            if (!VerifyChange())
            {
                return;
            }
            valueChanged = false;
            var window = view.CreateRoleSelectionWindow(
                ManagementStrings.EditRole(),
                ManagementStrings.EditRole(),
                ManagementStrings.SelectARoleToEdit(),
                ManagementStrings.RoleToEdit());
            var roles = GetEditableRoles();
            window.Roles = roles;
            var showDialog = Snapin.ShowDialog(window);
            if (showDialog != true || window.SelectedRole == null)
            {
                return;
            }
            // The edit window's commit goes to OnEditRoleCommit, which updates the role's name and
            // description on the server.
            var addWindow = view.CreateEditRoleWindow(window.SelectedRole);
            addWindow.OnCommit += OnEditRoleCommit;
            Snapin.ShowDialog(addWindow);
        }

        private void RestoreRoles(IRoleListView rolesView)
        {
            valueChanged = false;
            OnRebuildView();
        }

        private void SaveRoles(IRoleListView rolesView)
        {
            SaveRoles(true);
        }

        /// <summary>
        /// viewAvailable is false when called from OnHide, so a hidden view is not reloaded.
        /// </summary>
        private void SaveRoles(bool viewAvailable)
        {
            // Read before the async call, so the work uses this list even if view.Roles is
            // replaced meanwhile.
            var roleInfos = view.Roles;
            ASyncInvoke(() =>
                            {
                                // Fetched fresh so only roles whose permissions differ from the
                                // server's are written; fixed roles are never written.
                                var dbRoles = api.ListRolesWithPermissions();
                                var editableRoles = dbRoles.Where(dbRole => !dbRole.IsFixedRole);
                                foreach (var dbRole in editableRoles)
                                {
                                    bool TempFunc(RoleInfo role)
                                    {
                                        return role.RoleId.Equals(dbRole.RoleId);
                                    }
                                    // Both branches break, so only the first view role with that
                                    // RoleId is checked; e.g. with three editable roles and one
                                    // edited, one SetRolePermissions call is made.
                                    foreach (
                                        var role in
                                            roleInfos.Where(TempFunc))
                                    {
                                        // Change detected?
                                        if (role.PermissionsList.Equals(dbRole.PermissionsList))
                                        {
                                            break;
                                        }
                                        api.SetRolePermissions(role.RoleId, role.PermissionsList);
                                        break;
                                    }
                                }
                            },
                        () =>
                            {
                                // The rebuild below will not prompt, since the flag was just
                                // cleared.
                                valueChanged = false;
                                if (viewAvailable)
                                {
                                    OnRebuildView();
                                }
                            });
            
        }

        /// <summary>
        /// Stops if the user declines; otherwise stores the fetched roles in view.Roles before
        /// rebuilding the tree, so later saves and pickers use the new list.
        /// </summary>
        protected void OnRebuildView()
        {
            if (!VerifyChange())
            {
                return;
            }
            valueChanged = false;
            ASyncInvoke(
                () => api.ListRolesWithPermissions(),
                roles =>
                    {
                        view.Roles = roles;
                        view.RebuildRolesTree(roles);
                    });
        }

        private void AddNewRole(IRoleListView rolesView)
        {
            if (!VerifyChange())
            {
                return;
            }
            valueChanged = false;
            var window = view.CreateAddRoleWindow();
            window.OnCommit += OnAddNewRoleCommit;
            Snapin.ShowDialog(window);
        }

        /// <summary>
        /// On success the handler is detached, the window closed and the list reloaded. A
        /// FaultException&lt;ManagementServerFaultCode&gt; keeps the window open with the server's
        /// error text (empty if none) so the user can retry; other exceptions are rethrown.
        /// </summary>
        private void OnAddNewRoleCommit(object sender)
        {
            var addRoleWindow = ((IAddRoleWindow) sender);
            var name = addRoleWindow.RoleName;
            var description = addRoleWindow.RoleDescription;
            ASyncInvoke(
                () => api.AddRole(name, description),
                obj =>
                    {
                        // Clean!
                        addRoleWindow.OnCommit -= OnAddNewRoleCommit;
                        addRoleWindow.Close();
                        OnRebuildView();
                    }, e =>
                           {
                               if (!(e is FaultException<ManagementServerFaultCode>))
                               {
                                   throw e;
                               }
                               var str = GetErrString(e);
                               addRoleWindow.ErrorMessage = str ?? string.Empty;
                           });
        }

        private void OnEditRoleCommit(object sender)
        {
            // Works like OnAddNewRoleCommit, but updates the existing role whose id the window
            // holds.
            var editRoleWindow = ((IEditRoleWindow)sender);
            var name = editRoleWindow.RoleName;
            var description = editRoleWindow.RoleDescription;
            ASyncInvoke(
                () => api.UpdateRoleInfo(editRoleWindow.RoleId, name, description),
                () =>
                    {
                        // Clean!
                        editRoleWindow.Close();
                        OnRebuildView();
                    }, e =>
                           {
                               if (!(e is FaultException<ManagementServerFaultCode>))
                               {
                                   throw e;
                               }
                               var str = GetErrString(e);
                               editRoleWindow.ErrorMessage = str ?? string.Empty;
                           });
        }

        /// <summary>
        /// The flag is cleared whether or not the user saves, so the prompt is not repeated.
        /// </summary>
        private void OnHide()
        {
            if (!valueChanged) return;
            var response = view.ViewEnvironment.Snapin.ShowConfirmActionMessage(
                ManagementStrings.PermissionsWereChanged(), ManagementStrings.Save());
            if (response)
            {
                SaveRoles(false);
            }
            valueChanged = false;
        }

        private void OnShow()
        {
            OnRebuildView();
        }
    }
}

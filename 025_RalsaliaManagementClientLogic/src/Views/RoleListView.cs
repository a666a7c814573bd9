/*
 * Lists roles and their permissions in a management snap-in. It wraps the container control
 * supplied by the view environment and re-raises that control's permission changes and toolbar
 * clicks as this view's events, which a RoleListPresenter handles. OnInitialize must run before
 * Roles, SetPermission or Close, because it assigns the control. It also builds the presenter
 * against the server's management API and adds the editing actions only when the user may manage
 * groups. Close detaches the two handlers that OnInitialize attached.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;
using ManagementStrings = Ralsalia.Common.ManagementStrings;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class RoleListView : ManagementView, IRoleListView
    {
        /// <summary>
        /// Backing delegates for the events below, combined and removed through explicit add/remove
        /// accessors. Each stays null until a handler is added, which is why every raiser checks
        /// for null first.
        /// </summary>
        private Action<IRoleListView> addRoleInvode;
        private Action<IRoleListView> saveRolesInvoke;
        private Action<IRoleListView> restoreRolesInvoke;
        private Action<IRoleListView> editRoleInvode;
        private Action<IRoleListView> deleteRoleInvode;
        private Action<RoleInfo, string> permissionChangedInvode;
        /// <summary>
        /// Assigned only in OnInitialize; until then Roles, SetPermission and Close dereference
        /// null and throw NullReferenceException.
        /// </summary>
        private IRolesViewControl control;
        /// <summary>
        /// Typed copy of the environment, kept in step with the base class's by the ViewEnvironment
        /// setter.
        /// </summary>
        private ITreeNodeViewEnvironment viewEnvironment;

        public event Action<IRoleListView> AddRoleAction
        {
            add { addRoleInvode += value; }
            remove { addRoleInvode -= value; }
        }

        public event Action<IRoleListView> SaveRolesAction
        {
            add { saveRolesInvoke += value; }
            remove { saveRolesInvoke -= value; }
        }

        public event Action<IRoleListView> RestoreRolesAction
        {
            add { restoreRolesInvoke += value; }
            remove { restoreRolesInvoke -= value; }
        }

        public event Action<IRoleListView> EditRoleAction
        {
            add { editRoleInvode += value; }
            remove { editRoleInvode -= value; }
        }

        public event Action<IRoleListView> DeleteRoleAction
        {
            add { deleteRoleInvode += value; }
            remove { deleteRoleInvode -= value; }
        }

        public event Action<RoleInfo, string> PermissionChanged
        {
            add { permissionChangedInvode += value; }
            remove { permissionChangedInvode -= value; }
        }

        /// <summary>
        /// Passes a new list built from roleInfos, so the tree presenter gets its own list rather
        /// than the caller's, together with this view's current node and server IP.
        /// </summary>
        public void RebuildRolesTree(IList<RoleInfo> roleInfos)
        {
            ((IManagementViewEnvironment) ViewEnvironment)
                .Snapin.Loader.TreePresenter.RebuildRolesTree(
                    new List<RoleInfo>(roleInfos),
                    ViewEnvironment.GetNode(),
                    ((IManagementViewEnvironment) ViewEnvironment).ServerIP);
        }

        public IAddRoleWindow CreateAddRoleWindow()
        {
            return ClientEnvironment.FormFactory.CreateAddRoleWindow();
        }

        public IEditRoleWindow CreateEditRoleWindow(RoleInfo roleInfo)
        {
            return ClientEnvironment.FormFactory.CreateEditRoleWindow(roleInfo);
        }

        public IRoleSelectionWindow CreateRoleSelectionWindow(string windowCaption,
            string windowTitle, string windowDescription, string comboLable)
        {
            return ClientEnvironment.FormFactory
                .CreateRoleSelectionWindow(windowCaption, windowTitle, windowDescription, comboLable);
        }

        /// <summary>
        /// Reads and writes go straight to the control; the view keeps no copy of the roles.
        /// </summary>
        public IList<RoleInfo> Roles
        {
            get { return control.Roles; }
            set { control.Roles = value; }
        }

        public void SetPermission(RoleInfo role, string permissionName, bool value)
        {
            control.SetPermission(role, permissionName, value);
        }

        /// <summary>
        /// Base initialization runs first, so ViewEnvironment and its ContainerControl are ready
        /// before the control is taken and its events are hooked.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            base.OnInitialize();
            control = (IRolesViewControl) ((IManagementViewEnvironment) ViewEnvironment).ContainerControl;
            control.PermissionChanged += NotifyChange;
            ((IContainerControl) control).OnRefresh += InvokeOnRefreshAction;
            var rolePresenter = new RoleListPresenter(this, 
                SnapIn.ManagementApi(((IManagementViewEnvironment) ViewEnvironment).ServerIP));
            // One permission check decides both whether the control allows editing and whether the
            // add, save, revert, edit and delete actions are created; without it only Refresh
            // appears.
            var allowEdit = UserActionPermissions.ActionPermission(((IManagementViewEnvironment) ViewEnvironment).ServerIP, UserActions.ManageGroups);
            control.AllowEdit = allowEdit;
            if (allowEdit)
            {
                // Adding a role is offered both as a tree-node action and as a toolbar button,
                // both firing OnAddRole.
                AddTreeViewNodeAndToolbarAction(0, ManagementStrings.AddARole(), ManagementStrings.AddARole(),
                                                                 OnAddRole, ToolbarIcon.Add);
                AddToolbarAction(ManagementStrings.Save(), OnSaveRoles,ToolbarIcon.Save);
                AddToolbarAction(ManagementStrings.Revert(), OnRestoreRoles,ToolbarIcon.Restore);
                AddToolbarAction(ManagementStrings.EditRole(), OnEditRole, ToolbarIcon.Edit);
                AddToolbarAction(ManagementStrings.Delete(), OnDeleteRole, ToolbarIcon.Delete);
            }
            // Refresh is added whatever the permission, and uses the same handler as the control's
            // own OnRefresh event.
            AddToolbarAction(ManagementStrings.Refresh(), InvokeOnRefreshAction, ToolbarIcon.Refresh);

            return rolePresenter;
        }

        /// <summary>
        /// Unsubscribes exactly the handlers added in OnInitialize before signalling closing, so
        /// the control no longer calls back into this view.
        /// </summary>
        public override void Close()
        {
            control.PermissionChanged -= NotifyChange;
            ((IContainerControl) control).OnRefresh -= InvokeOnRefreshAction;
            InvokeClosing();
        }

        /// <summary>
        /// Forwards the control's permission change unchanged; if nothing has subscribed, the
        /// change is dropped.
        /// </summary>
        private void NotifyChange(RoleInfo role, string permissionName)
        {
            if (permissionChangedInvode != null)
            {
                permissionChangedInvode(role, permissionName);
            }
        }

        /// <summary>
        /// Each raiser passes this view, so a handler can read Roles or open windows through the
        /// same instance.
        /// </summary>
        void OnDeleteRole()
        {
            if (deleteRoleInvode != null)
            {
                deleteRoleInvode(this);
            }
        }

        void OnEditRole()
        {
            if (editRoleInvode != null)
            {
                editRoleInvode(this);
            }
        }

        void OnAddRole()
        {
            if (addRoleInvode != null)
            {
                addRoleInvode(this);
            }
        }

        void OnSaveRoles()
        {
            if (saveRolesInvoke != null)
            {
                saveRolesInvoke(this);
            }
        }

        void OnRestoreRoles()
        {
            if (restoreRolesInvoke != null)
            {
                restoreRolesInvoke(this);
            }
        }

        IClientAction AddToolbarAction(string displayName, Action actionEventRaiser, ToolbarIcon icon)
        {
            // The control must also implement IContainerWithToolbarControl, or this cast throws
            // InvalidCastException; the created button is wrapped in a ButtonAction.
            return new ButtonAction(((IContainerWithToolbarControl)control).AddToolbarButton(displayName, icon, actionEventRaiser));
        }

        IClientAction AddTreeViewNodeAction(string displayName, string description, Action actionEventRaiser)
        {
            return ViewEnvironment.AddTreeViewNodeAction(displayName, description, actionEventRaiser);
        }
        
        IClientAction AddTreeViewNodeAndToolbarAction(int index, string displayName, string description, Action actionEventRaiser, ToolbarIcon icon)
        {
            // The same raiser is registered with the tree node and the toolbar, and both results
            // are returned as one CompositeAction.
            var treeNodeAction = AddTreeViewNodeAction(displayName, description, actionEventRaiser);
            var toolbarAction = AddToolbarAction(displayName, actionEventRaiser, icon);
            return new CompositeAction( new List<IClientAction> {treeNodeAction, toolbarAction}  );
        }

        public ITreeNodeViewEnvironment ViewEnvironment
        {
            get { return viewEnvironment; }
            set
            {
                // Writing both the local field and the base property keeps this typed view and the
                // base class's view of the environment identical.
                viewEnvironment = value;
                base.ViewEnvironment = value;
            }
        }
    }
}

/*
 * Lists the groups assigned to one role, the role being read lazily from the tree node's tag as
 * serialized XML. OnInitialize builds a paging model over the groups query for that role's RoleId
 * and returns a presenter over it. For users with ManageGroups permission it also adds add-group,
 * delete-group and, for non-fixed roles, delete-role commands. Each command raises its matching
 * event; only AddGroupAction subscribes through the thread-safe helper. The nested comparers and
 * columns identify and display rows by GroupId and name.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Management.ClientCommon;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;

using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class RoleGroupsListView : StandardListView<GroupInfo>, IGroupListView
    {
        private readonly IList<ColumnInfo> defaultColumns = 
            new List<ColumnInfo>
                {
                    new IdColumn(), 
                    new NameColumn()
                };
        protected override IList<ColumnInfo> DefaultColumns
        {
            get { return defaultColumns; }
        }
        protected override string GetTypeName(bool isMultiple)
        {
            return isMultiple ? "groups" : "group";
        }

        private RoleInfo roleInfo;
        /// <summary>
        /// Runs only while roleInfo is null, so the first successful deserialization is cached for
        /// the view's lifetime. When the tag string is null or empty, roleInfo stays null and the
        /// next call tries again.
        /// </summary>
        private void LoadRoleInfo()
        {
            if (roleInfo == null)
            {
                string str = ViewEnvironment.GetNodeTagAsString(NodeTagProperties.ITEM_ID);
                if (!String.IsNullOrEmpty(str))
                {
                    roleInfo = XmlUtils.XmlDeserializeFromString<RoleInfo>(str);
                }
            }
        }

        private Action addGroupActionEvent;
        public event Action AddGroupAction
        {
            add { ThreadsafeEvents.AddThreadsafe(ref addGroupActionEvent, value); }
            remove { ThreadsafeEvents.RemoveThreadsafe(ref addGroupActionEvent, value); }
        }

        /// <summary>
        /// Plain field-like events, unlike AddGroupAction, which goes through ThreadsafeEvents.
        /// </summary>
        public event Action<IList<GroupInfo>> RemoveGroupAction;
        public event Action<IGroupListView> RemoveRoleAction;

        public IAddGroupWindow CreateAddGroupWizard()
        {
            return ClientEnvironment.FormFactory.CreateAddGroupWindow();
        }

        /// <summary>
        /// Two rows are the same entity when their GroupIds are equal, and two nulls count as
        /// equal. The hash is the GroupId's numeric Id, widened to long by the interface.
        /// </summary>
        protected class GroupInfoIdentityComparer : IIdentityComparer<GroupInfo>
        {
            public bool Equals(GroupInfo x, GroupInfo y)
            {
                if (null == x && null == y)
                {
                    return true;
                }

                if (null == x || null == y)
                {
                    return false;
                }

                return x.GroupId.Equals(y.GroupId);
            }

            public long GetHashCode(GroupInfo obj)
            {
                return obj.GroupId.Id;
            }
        }

        protected class GroupInfoContentComparer : DefaultContentComparer<GroupInfo>
        {
            public GroupInfoContentComparer(IListView<GroupInfo> view) : base(view)
            {
            }

            /// <summary>
            /// Hashes on the GroupId alone; content equality itself is left to the base comparer.
            /// </summary>
            public override int GetHashCode(GroupInfo obj)
            {
                return obj.GroupId.GetHashCode();
            }
        }

        [Serializable]
        public class NameColumn : GenericColumnInfo<GroupInfo>
        {
            public NameColumn()
                : base(ElementProperties.GROUP_NAME, 200)
            {
            }

            protected override string InnerCalculatePresentedString(GroupInfo item)
            {
                return item.Name ?? string.Empty;
            }

            /// <summary>
            /// Copies display name, size and visibility into a fresh column, so edits to the clone
            /// leave the original untouched.
            /// </summary>
            public override ColumnInfo Clone()
            {
                return new NameColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class IdColumn : IDColumnInfo<GroupInfo>
        {
            public IdColumn()
                : base(ElementProperties.GROUP_ID)
            {
            }

            protected override string InnerCalculatePresentedString(GroupInfo item)
            {
                return item.GroupId.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new IdColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }
        /// <summary>
        /// Triggers the lazy load before reading roleInfo, so callers need not load it themselves.
        /// </summary>
        public RoleId RoleId
        {
            get
            {
                LoadRoleInfo();
                return roleInfo.RoleId;
            }
        }

        public string RoleName
        {
            get
            {
                return ScopeNodeDisplayName;
            }
        }
        
        /// <summary>
        /// Warns about removing the last groups only when last is true, picking the singular or
        /// plural text by selection count. For example, last true with three groups selected yields
        /// the plural warning, the first group's name and count 3. Reading element 0 assumes a
        /// non-empty selection.
        /// </summary>
        public bool ShowConfirmDeleteGroup(bool last)
        {
            IList<GroupInfo> groupInfos = GetSelectedDomainObjects();
            string lastGroupMessageFormat = (last) ?
                ((groupInfos.Count == 1) ?
                ManagementStrings.WarningThisIsTheLastGroupConfiguredForTheAdministratorRole() :
                ManagementStrings.WarningTheseAreLastGroupsConfiguredForTheAdministratorRole())
                : null;
            
            return ShowConfirmRemoveMessage(groupInfos[0].Name, groupInfos.Count, lastGroupMessageFormat);
        }

        public bool ShowConfirmDeleteRole(string roleName)
        {
            return ShowConfirmDeleteMessage(roleName, 1, null);
        }

        /// <summary>
        /// The groups query reads RoleId, which performs the lazy role load before the paging model
        /// exists.
        /// </summary>
        public override global::Management.ClientCommon.Presenters.IPresenter OnInitialize()
        {
            DefaultSortBy = new IdColumn().SortProperty;
            base.OnInitialize();

            PagingModel<GroupInfo, GroupId> groupPagingModel = new PagingModel<GroupInfo, GroupId>(
                SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateGroupsQuery(RoleId),
                PageProperties,
                new GroupInfoIdentityComparer(),
                new GroupInfoContentComparer(this),
                new GroupIdentityExtractor(),
                new ReflectionObjectCopier<GroupInfo>());

            RoleGroupsListPresenter result = new RoleGroupsListPresenter(this, SnapIn.ManagementApi(ViewEnvironment.ServerIP),
                groupPagingModel, new Timer());

            // The add-group command goes at the default position with separator 1. Delete-role and
            // its separator take positions 2 and 3 only for non-fixed roles, so fixed roles skip
            // those slots.
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ManageGroups))
            {
                AddTreeViewNodeAndToolbarAction(
                    ManagementStrings.AddAGroup() + "...",
                    ManagementStrings.AddAGroup(),
                    OnAddGroupAction,
                    ToolbarIcon.Add);
                AddTreeViewActionSeparator(1);
                // Loaded explicitly here because IsFixedRole is read directly from the field just
                // below.
                LoadRoleInfo();
                if (!roleInfo.IsFixedRole)
                {
                    ViewEnvironment.AddTreeViewNodeAction(2,
                        ManagementStrings.DeleteRole(),
                        ManagementStrings.DeleteRole(),
                        OnRemoveRoleAction);
                    AddTreeViewActionSeparator(3);
                }
                AddListViewItemContextMenuAction(ManagementStrings.Delete(), OnRemoveGroupAction);
            }

            return result;
        }
        #region Action Handlers
        private void OnRemoveRoleAction()
        {
            if (RemoveRoleAction != null)
                RemoveRoleAction(this);
        }

        private void OnRemoveGroupAction()
        {
            if (RemoveGroupAction != null)
                RemoveGroupAction(GetSelectedDomainObjects());
        }

        private void OnAddGroupAction()
        {
            if (addGroupActionEvent != null)
                addGroupActionEvent();
        }
        #endregion
    }

    /// <summary>
    /// Gives the paging model each row's GroupId, which serves as the row's key.
    /// </summary>
    internal class GroupIdentityExtractor : IIdentityExtractor<GroupInfo, GroupId>
    {
        #region IIdentityExtractor<GroupInfo,GroupId> Members

        public GroupId ExtractIdentity(GroupInfo element)
        {
            return element.GroupId;
        }

        #endregion
    }
}

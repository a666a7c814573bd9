/*
 * Lists the volumes of one management server and turns user commands on them into events.
 * OnInitialize sets the default sort, builds a paging model over the server's volume query, and
 * hands the model and this view to a new VolumeListPresenter. Only after that does it register the
 * list actions, and only for users allowed to manage configuration. On every selection change,
 * each action is enabled or disabled from the selection count, the volume states and the CVD
 * counts. Each action handler raises its event with the current selection, and the nested column
 * and comparer classes format volume properties and match volumes by Id.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common.DisplayEnum;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class VolumeListView : StandardListView<VolumeWithCvdCount>, IVolumeListView
    {
        /// <summary>
        /// Columns appear in this order by default. The Id column is created hidden (false), so
        /// only the other nine columns show until the user changes the layout.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>
        {
            new IdColumn(false),
            new NameColumn(),
            new VolumeStateColumn(),
            new PathColumn(),
            new DescriptionColumn(),
            new CapacityColumn(),
            new FreeSpaceColumn(),
            new CVDCountColumn(),
            new VolumeUserStateColumn(),
            new VolumeVolumeTypeColumn()
        };

        protected override IList<ColumnInfo> DefaultColumns
        {
            get { return defaultColumns; }
        }

        #region List Actions

        /// <summary>
        /// These fields stay null when InitViewActions returns early for a user without
        /// configuration rights, which is why OnSelectionChanged null-checks each one before use.
        /// </summary>
        private IClientAction editAction;
        private IClientAction removeAction;
        private IClientAction mountAction;
        private IClientAction blockedAction;
        private IClientAction unblockedAction;
        private IClientAction unmountAction;
        private IClientAction forceRemoveAction;

        #endregion

        #region Region - Events

        #region IVolumesListView Action

        public event Action AddAction;
        public event Action<VolumeWithCvdCount> EditAction;
        public event Action<IList<VolumeWithCvdCount>> RemoveAction;
        public event Action<VolumeWithCvdCount> ForceRemoveAction;
        public event Action<IList<VolumeWithCvdCount>> UnmountAction;
        public event Action<IList<VolumeWithCvdCount>> MountAction;
        public event Action<IList<VolumeWithCvdCount>> BlockAction;
        public event Action<IList<VolumeWithCvdCount>> UnblockAction;

        #endregion

        #endregion

        #region IVolumesListView Methods

        /// <summary>
        /// Passes on the first volume's name and the selection count, with no extra message. For
        /// example, three selected volumes give their first name and a count of 3. The list must
        /// hold at least one item, because index 0 is read unconditionally.
        /// </summary>
        public bool ShowConfirmActionMessage(object action, IList<VolumeWithCvdCount> selected)
        {
            return ShowConfirmActionMessage(action, selected[0].Name, selected.Count, null);
        }

        /// <summary>
        /// Same as the overload above, but forwards the caller's extra message text to the base
        /// confirmation method.
        /// </summary>
        public bool ShowConfirmActionMessage(
            object action,
            IList<VolumeWithCvdCount> selected,
            string msg)
        {
            return ShowConfirmActionMessage(action, selected[0].Name, selected.Count, msg);
        }

        #endregion

        #region SectionView Methods

        /// <summary>
        /// The sort defaults (name column, ascending) are assigned before the base call, so they
        /// are already set when base.OnInitialize runs.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            DefaultSortBy = new NameColumn().SortProperty;
            DefaultOrder = ElementsOrder.ASCENDING;
            base.OnInitialize();

            // The volumes query and the presenter below each call SnapIn.ManagementApi for the
            // same ServerIP. The content comparer receives this view, and identity is handled by
            // the Id-based comparer and extractor.
            var model = new PagingModel<VolumeWithCvdCount, int>(
                SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateVolumesQuery(),
                pageProperties: PageProperties,
                identityComparer: new VolumeIdentityComparer(),
                contentComparer: new VolumeContentComparer(this),
                identityExtractor: new VolumeIdentityExtractor(),
                objectCopier: new ReflectionObjectCopier<VolumeWithCvdCount>());

            // A fresh Windows Forms timer is created for each initialization and given to the
            // presenter, together with the model and the API.
            var presenter = new VolumeListPresenter(
                this,
                SnapIn.ManagementApi(ViewEnvironment.ServerIP),
                model,
                new System.Windows.Forms.Timer());

            // Actions are registered after the presenter exists, and only here. A failed
            // permission check inside leaves every action field null.
            InitViewActions();

            return presenter;
        }

        /// <summary>
        /// Create the actions of the volume list
        /// </summary>
        private void InitViewActions()
        {
            // Without ManageConfiguration rights, no toolbar, tree or context-menu actions are
            // added at all, so the list is read-only for this user.
            if (!UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ManageConfiguration))
            {
                return;
            }

            // ADD action
            AddTreeViewNodeAndToolbarAction(
                ManagementStrings.AddAVolume(),
                ManagementStrings.AddAVolume(),
                () => OnAddVolume(),
                ToolbarIcon.Add);

            // EDIT action
            editAction = AddListViewItemContextMenuAndToolbarAction(
                ManagementStrings.EditVolume(),
                () => OnEditVolume(),
                ToolbarIcon.Edit);

            //seprtor
            AddSelectionActionSeparator();

            //mount
            mountAction = AddListViewItemContextMenuAction(
                ManagementStrings.VolumeState_Mount(),
                () => OnMountAction());

            //unmount
            unmountAction = AddListViewItemContextMenuAction(
                ManagementStrings.UnmountVolume(),
                () => OnUnmountVolume());

            //seprtor
            AddSelectionActionSeparator();

            //block
            blockedAction = AddListViewItemContextMenuAction(
                ManagementStrings.VolumeUserState_Block(),
                () => OnBlockAction());

            //unblock
            unblockedAction = AddListViewItemContextMenuAction(
                ManagementStrings.VolumeUserState_Unblock(),
                () => OnUnblockAction());

            //seprtor
            AddSelectionActionSeparator();

            // Remove action
            removeAction = AddListViewItemContextMenuAndToolbarAction(
                ManagementStrings.Remove(),
                () => OnRemoveVolume(),
                ToolbarIcon.Delete);

            // Force remove action
            forceRemoveAction = AddListViewItemContextMenuAction(
                ManagementStrings.ForceRemove(),
                () => OnForceRemoveVolume());
        }

        /// <summary>
        /// Enablement rules are worked out from the fresh selection on every change. Edit and force
        /// remove need exactly one volume, and unmount needs exactly one volume that is Mounted.
        /// Remove needs at least one volume, with none of them holding CVDs. For example, selecting
        /// two volumes where one has CvdsCount 3 disables remove but still allows mount and block.
        /// </summary>
        protected override void OnSelectionChanged()
        {
            base.OnSelectionChanged();

            var selected = GetSelectedDomainObjects();

            if (editAction != null)
            {
                editAction.Enabled = (selected.Count == 1);
            }

            if (removeAction != null)
            {
                removeAction.Enabled = (selected.Count > 0 && CheckAllCanRemove(selected));
            }

            // The predicates pick volumes that are not already Mounted, not already Blocked, and
            // not already Accepting. How they combine with the selection, and what happens to a
            // null action, is decided by the base helper GetAllActionEnabled.
            GetAllActionEnabled(mountAction, selected, v => v.State != VolumeState.Mounted);
            GetAllActionEnabled(blockedAction, selected, v => v.UserState != VolumeUserState.Blocked);
            GetAllActionEnabled(unblockedAction, selected, v => v.UserState != VolumeUserState.Accepting);

            if (forceRemoveAction != null)
            {
                forceRemoveAction.Enabled = (selected.Count == 1);
            }

            if (unmountAction != null)
            {
                // Unmount is set directly rather than through the helper, so it stays limited to a
                // single selected volume.
                unmountAction.Enabled = (selected.Count == 1 && selected[0].State == VolumeState.Mounted);
            }
        }

        /// <summary>
        /// Stops at the first volume with CvdsCount above zero and returns false. An empty sequence
        /// returns true, which is why the caller also checks selected.Count &gt; 0.
        /// </summary>
        private static bool CheckAllCanRemove(IEnumerable<VolumeWithCvdCount> volumes)
        {
            foreach (var volume in volumes)
            {
                if (volume.CvdsCount > 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The default row action does not use editAction, so it checks the configuration
        /// permission itself. It also returns silently when nothing is subscribed to EditAction.
        /// </summary>
        protected override void RowDefaultAction(VolumeWithCvdCount item)
        {
            if (EditAction == null ||
                !UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP,
                    UserActions.ManageConfiguration))
            {
                return;
            }

            EditAction(item);
        }

        // Direct call to the event EditAction
        private void OnEditVolume()
        {
            // Each handler below skips raising its event when there are no subscribers, so an
            // unwired view just ignores the command.
            if (EditAction == null)
            {
                return;
            }

            // Reads only the first selected volume. The edit action that calls this is enabled
            // only when exactly one row is selected.
            EditAction(GetSelectedDomainObjects()[0]);
        }

        // Direct call to the event RemoveAction
        private void OnRemoveVolume()
        {
            if (RemoveAction == null)
            {
                return;
            }

            // Passes the whole selection, so one command can remove several volumes. The remove
            // action is enabled only when none of them holds CVDs.
            RemoveAction(GetSelectedDomainObjects());
        }

        // Direct call to the event UnmountAction
        private void OnUnmountVolume()
        {
            if (UnmountAction == null)
            {
                return;
            }

            UnmountAction(GetSelectedDomainObjects());
        }

        // Direct call to the event ForceRemoveAction
        private void OnForceRemoveVolume()
        {
            if (ForceRemoveAction == null)
            {
                return;
            }

            // Force remove works on a single volume, the first selected one, matching its
            // exactly-one enable rule.
            ForceRemoveAction(GetSelectedDomainObjects()[0]);
        }

        // Direct call to the event MountAction
        private void OnMountAction()
        {
            if (MountAction == null)
            {
                return;
            }

            // Mount, block and unblock pass the full selection list, unlike edit and force remove.
            MountAction(GetSelectedDomainObjects());
        }

        // Direct call to the event BlockAction
        private void OnBlockAction()
        {
            if (BlockAction == null)
            {
                return;
            }

            BlockAction(GetSelectedDomainObjects());
        }

        // Direct call to the event UnblockAction
        private void OnUnblockAction()
        {
            if (UnblockAction == null)
            {
                return;
            }

            UnblockAction(GetSelectedDomainObjects());
        }

        /// <summary>
        /// Returns the singular or plural noun for a volume, as the base class requests through
        /// isMultiple.
        /// </summary>
        protected override string GetTypeName(bool isMultiple)
        {
            return isMultiple ? "volumes" : "volume";
        }

        /// <summary>
        /// Create the window to add or edit a volume
        /// </summary>
        public IVolumeWindow CreateVolumeWindow(VolumeWithCvdCount volume)
        {
            return ClientEnvironment.FormFactory.CreateVolumeWindow(volume);
        }

        /// <summary>
        /// Direct call to the event AddAction
        /// </summary>
        private void OnAddVolume()
        {
            if (AddAction == null)
            {
                return;
            }

            AddAction();
        }

        #region Columns

        [Serializable]
        public class IdColumn : IDColumnInfo<VolumeWithCvdCount>
        {
            /// <summary>
            /// The visible flag is handed to the base constructor, and the default column list
            /// passes false.
            /// </summary>
            public IdColumn(bool visible) : base(ElementProperties.VOLUME_ID, visible)
            {
            }

            protected override string InnerCalculatePresentedString(VolumeWithCvdCount item)
            {
                return item.Id.ToString();
            }

            /// <summary>
            /// Clone always builds a hidden column and copies only DisplayName and Size, so the
            /// copy's visibility comes from the constructor argument, not from this instance.
            /// </summary>
            public override ColumnInfo Clone()
            {
                return new IdColumn(false)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class NameColumn : GenericColumnInfo<VolumeWithCvdCount>
        {
            /// <summary>
            /// Default width 150. This column's SortProperty is also what OnInitialize uses as the
            /// default sort.
            /// </summary>
            public NameColumn() : base(ElementProperties.VOLUME_NAME, 150)
            {
            }

            protected override string InnerCalculatePresentedString(VolumeWithCvdCount item)
            {
                return item.Name;
            }

            public override ColumnInfo Clone()
            {
                return new NameColumn()
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class PathColumn : GenericColumnInfo<VolumeWithCvdCount>
        {
            public PathColumn() : base(ElementProperties.VOLUME_PATH, 200)
            {
            }

            protected override string InnerCalculatePresentedString(VolumeWithCvdCount item)
            {
                // A null path is shown as an empty cell instead of being passed on as null.
                return item.Path ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new PathColumn()
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class DescriptionColumn : DescriptionColumnBase<VolumeWithCvdCount>
        {
            public DescriptionColumn() : base(ElementProperties.VOLUME_DESCRIPTION, 200)
            {
            }

            protected override string GetDescription(VolumeWithCvdCount item)
            {
                return item.Description ?? string.Empty;
            }

            /// <summary>
            /// Unlike the other columns' Clone methods, this one also copies Visible.
            /// </summary>
            public override ColumnInfo Clone()
            {
                return new DescriptionColumn()
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class CapacityColumn : VolumeByteCountColumn
        {
            public CapacityColumn() : base
                (ElementProperties.VOLUME_CAPACITY,
                  size: 100,
                  visible: true)
            {
            }

            protected override string InnerCalculatePresentedString(VolumeWithCvdCount item)
            {
                // A capacity of exactly 0 shows an empty cell. Any other value is formatted by the
                // base CalculateValue, so a volume with no reported capacity does not show a zero
                // size.
                return item.Capacity == 0 ? string.Empty : CalculateValue(item.Capacity);
            }

            public override ColumnInfo Clone()
            {
                return new CapacityColumn()
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class FreeSpaceColumn : VolumeByteCountColumn
        {
            public FreeSpaceColumn() : base
                (ElementProperties.VOLUME_FREE_SPACE,
                size: 100,
                visible: true)
            {
            }

            protected override string InnerCalculatePresentedString(VolumeWithCvdCount item)
            {
                // The same zero rule as the capacity column: a FreeSpace of 0 shows as blank, not
                // as a formatted zero.
                return item.FreeSpace == 0 ? string.Empty : CalculateValue(item.FreeSpace);
            }

            public override ColumnInfo Clone()
            {
                return new FreeSpaceColumn()
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class CVDCountColumn : GenericColumnInfo<VolumeWithCvdCount>
        {
            public CVDCountColumn() : base(ElementProperties.VOLUME_CVDS, size: 100, visible: true)
            {
            }

            protected override string InnerCalculatePresentedString(VolumeWithCvdCount item)
            {
                // Shows the raw CVD count. This is the same value that disables the remove action
                // when it is above zero.
                return item.CvdsCount.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new CVDCountColumn()
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class VolumeStateColumn : GenericColumnInfo<VolumeWithCvdCount>
        {
            /// <summary>
            /// Each column instance holds its own converter, which maps the VolumeState value to
            /// its display text.
            /// </summary>
            private readonly VolumeStateStringEnum display = new VolumeStateStringEnum();

            public VolumeStateColumn() : base(ElementProperties.VOLUME_STATE, visible: true)
            {
            }

            protected override string InnerCalculatePresentedString(VolumeWithCvdCount item)
            {
                return display.ToString(item.State);
            }

            public override ColumnInfo Clone()
            {
                return new VolumeStateColumn()
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class VolumeUserStateColumn : GenericColumnInfo<VolumeWithCvdCount> 
        {
            public VolumeUserStateColumn() : base(ElementProperties.VOLUME_USER_STATE, visible: true)
            {
            }

            protected override string InnerCalculatePresentedString(VolumeWithCvdCount item)
            {
                      // Only the Blocked user state gets text in this column. Every other user
                      // state leaves the cell empty, so the column works as a blocked marker.
                      return item.UserState != VolumeUserState.Blocked ?
                           "" : ManagementStrings.VolumeUserState_Blocked();  
            }

            public override ColumnInfo Clone()
            {
                return new VolumeUserStateColumn()
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class VolumeVolumeTypeColumn : GenericColumnInfo<VolumeWithCvdCount>
        {
            /// <summary>
            /// Each column instance holds its own converter, which maps VolumeType to its display
            /// text.
            /// </summary>
            private readonly VolumeTypeStringEnum display = new VolumeTypeStringEnum();

            public VolumeVolumeTypeColumn() : base(ElementProperties.VOLUME_VOLUME_TYPE, visible: true)
            {
            }

            protected override string InnerCalculatePresentedString(VolumeWithCvdCount item)
            {
                return display.ToString(item.VolumeType);
            }

            public override ColumnInfo Clone()
            {
                return new VolumeVolumeTypeColumn()
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        #endregion

        /// <summary>
        /// Content equality comes from the base comparer built with this view, while the hash uses
        /// only the volume Id.
        /// </summary>
        public class VolumeContentComparer : DefaultContentComparer<VolumeWithCvdCount>
        {
            public VolumeContentComparer(IListView<VolumeWithCvdCount> view) : base(view)
            {
            }

            /// <summary>
            /// The argument is dereferenced directly, so this must not be called with null.
            /// </summary>
            public override int GetHashCode(VolumeWithCvdCount obj)
            {
                return obj.Id.GetHashCode();
            }
        }

        /// <summary>
        /// Two volumes are treated as the same item exactly when their Ids are equal, whatever
        /// their other fields hold.
        /// </summary>
        public class VolumeIdentityComparer : IIdentityComparer<VolumeWithCvdCount>
        {
            public bool Equals(VolumeWithCvdCount x, VolumeWithCvdCount y)
            {
                // Two nulls count as equal, and a null paired with a non-null volume never
                // matches. Only when both are present are the Ids compared.
                if (x == null && y == null)
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }

                return x.Id.Equals(y.Id);
            }

            public long GetHashCode(VolumeWithCvdCount obj)
            {
                // Uses the Id itself, widened to long, as the hash, so equal Ids always give equal
                // hashes.
                return obj.Id;
            }
        }

        #endregion
    }
}

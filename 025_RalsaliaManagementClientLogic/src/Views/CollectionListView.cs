/*
 * Shows management collections as a paged, sortable list with menu and toolbar commands, and turns
 * each user command into an event for a presenter to handle. OnInitialize builds the paging model
 * and the CollectionListPresenter, raises Initialize, then adds only the actions the user's
 * permissions on this server allow. Command handlers read the current selection and raise the
 * matching event. OnSelectionChanged enables or disables the stored actions by how many rows are
 * selected. Nested column classes render the name, description and device count, and two comparers
 * match rows by collection id.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Management.ClientLogic.Presentation;
using Management.ClientCommon.Views;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Timer = System.Windows.Forms.Timer;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class CollectionListView : StandardListView<CollectionInfo>, ICollectionListView
    {
        #region Fields
        /// <summary>
        /// Columns shown by default, in order: name, description and device count. The list is
        /// created once per view and returned by DefaultColumns.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>() { new IdColumn(), new DescriptionColumn(), new NumOfCVDsColumn() };

        /// <summary>
        /// Single-selection actions. Each stays null when the user lacks the permission that would
        /// create it, which is why OnSelectionChanged tests for null.
        /// </summary>
        private IClientAction editCollectionInfoAction;
        private IClientAction programFilesAction;
        private IClientAction programFileInventoryAction;

        /// <summary>
        /// Actions that apply to any non-empty selection. Like the fields above, each remains null
        /// unless OnInitialize creates it.
        /// </summary>
        private IClientAction assignBiAction;
        private IClientAction updateLayersAction;
        private IClientAction setDriversAction;
        private IClientAction enforceBiAction;
        private IClientAction assignPolicyAction;
        private IClientAction removeAction;
        #endregion

        protected override IList<ColumnInfo> DefaultColumns
        {
            get { return defaultColumns; }
        }

        #region IRootView Members
        /// <summary>
        /// Builds the model and presenter, then registers menu and toolbar actions under permission
        /// checks, and returns the presenter. Permissions are read only here, so a change takes
        /// effect only when the view is initialized again.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            // The name column's sort property becomes the default sort, and it is set before
            // base.OnInitialize runs.
            DefaultSortBy = new IdColumn().SortProperty;
            base.OnInitialize();

            // Rows come from a collection query against the server at ViewEnvironment.ServerIP,
            // paged by PageProperties. The identity comparer and extractor key rows on the
            // collection id.
            PagingModel<CollectionInfo, CollectionId> model =
                new PagingModel<CollectionInfo, CollectionId>(
                    SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateCollectionQuery(), PageProperties,
                    new CollectionInfoIdentityComparer(), new CollectionInfoContentComparer(this),
                    new CollectionIdentityExtractor(), new ReflectionObjectCopier<CollectionInfo>());

            CollectionPresenterAssistant assistant = new CollectionPresenterAssistant(ViewEnvironment.ServerIP, SnapIn,
                                                                                      new CollectionPresenterAssitantView(SnapIn),
                                                                                      ClientEnvironment.GetFileServices());
            // The presenter receives this view, the assistant, the model and a new WinForms timer.
            CollectionListPresenter presenter = new CollectionListPresenter(this, assistant, model, new Timer());
            // Initialize is raised only after the presenter is built, so a handler the presenter
            // attached in its constructor receives the call.
            if(Initialize != null)
            {
                Initialize();
            }

            if(UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ManageCollections))
            {
                // Adds a tree-view entry, whose text ends in an ellipsis, and a toolbar button;
                // both call OnAddCollectionAction.
                AddTreeViewNodeAndToolbarAction(ManagementStrings.AddACollection() + "...", ManagementStrings.AddACollection(), OnAddCollectionAction, ToolbarIcon.Add);
                AddTreeViewActionSeparator();

                editCollectionInfoAction = AddListViewItemContextMenuAction(ManagementStrings.EditCollectionInfo(), OnEditCollectionInfoAction);
                // Starts disabled because nothing is selected yet. OnSelectionChanged enables it
                // for exactly one row.
                editCollectionInfoAction.Enabled = false;
            }

            AddSelectionActionSeparator();

            // Each flag queries the permission for this server once. The flags decide which groups
            // and actions exist below.
            bool canAssignBase     = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AssignBaseImageToCollection);
            bool canEnforceBase    = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.EnforceBaseImageToCollection);
            bool canAssignPolicy   = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.AssignPolicyToCollection);
            bool canDelete         = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ManageCollections);
            bool canViewProgFile   = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewBaseImages);
            bool canInventoryLayer = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.SetDriverLibrary);

            if(UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewBaseImages))
            {
                IClientActionGroup programGroup = AddSelectionActionGroup(ManagementStrings.Programs());
                programFileInventoryAction = AddListViewItemContextMenuAction(programGroup, ManagementStrings.CvdProgramFileInventoy(), OnProgramFileInventoryAction);
                if (canViewProgFile)
                    programFilesAction = AddListViewItemContextMenuAction(programGroup, ManagementStrings.CompareProgramsWithLayers(), OnProgramFileDiffAction);

                AddSelectionActionSeparator();
            }

            // The Layers group is created when at least one of its four flags is set. For example,
            // a user with only SetDriverLibrary gets a group holding just the driver-library item.
            if (canAssignPolicy || canAssignBase || canEnforceBase || canInventoryLayer)
            {
                IClientActionGroup baseGroup = AddSelectionActionGroup(ManagementStrings.Layers());
                if (canAssignBase)
                {
                    // Assign-base and update-layers both depend on the AssignBaseImageToCollection
                    // permission and appear in both the context menu and the toolbar.
                    assignBiAction = AddListViewItemContextMenuAndToolbarAction(baseGroup, ManagementStrings.AssignBaseLayerDots(), OnAssignBiCollectionAction, ToolbarIcon.AssignBI);
                    updateLayersAction = AddListViewItemContextMenuAndToolbarAction(baseGroup, ManagementStrings.UpdateAppLayersDots(), OnAssignLayerCollectionAction, ToolbarIcon.UpdateAppLayers);
                }

                if(canEnforceBase)
                {
                    enforceBiAction = AddListViewItemContextMenuAction(baseGroup, ManagementStrings.EnforceAllLayers(), OnEnforceBiCollectionAction);
                }

                if(canInventoryLayer)
                {
                    setDriversAction = AddListViewItemContextMenuAction(baseGroup, ManagementStrings.ApplyDriverLibrary(), OnSetDriverLibraryToCollectionAction);
                }
            }

            if (canAssignPolicy)
            {
                assignPolicyAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.AssignCvdPolicyDots(), OnAssignPolicyCollectionAction, ToolbarIcon.AssignPolicy);
            }

            // Device operations are added after the policy action and before Delete, so the menu
            // order follows this call order.
            AddDeviceActions();

            // A separator goes before Delete only when Delete exists and the assign-policy,
            // assign-base or enforce permission is held.
            if (canAssignPolicy || canAssignBase || canEnforceBase)
            {
                if (canDelete)
                    AddSelectionActionSeparator();
            }

            if (canDelete)
                removeAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Delete(), OnRemoveAction, ToolbarIcon.Delete);

            return presenter;
        }
        #endregion

        /// <summary>
        /// Creates the device operations group only when at least one device permission is held,
        /// then adds one item per allowed operation. These items are not kept in fields, so
        /// OnSelectionChanged never changes their enabled state.
        /// </summary>
        private void AddDeviceActions()
        {
            bool canSuspend = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ResumeDevice);
            bool canResume  = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.SuspendDevice);
            bool canWakeUp  = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.WakeupDevice);
            bool canReboot  = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.RestartDevice);

            if (!(canSuspend || canResume || canWakeUp || canReboot))
                return;

            IClientActionGroup devicesGroup = AddSelectionActionGroup(ManagementStrings.DeviceOperations());
            if (canSuspend)
            {
                AddListViewItemContextMenuAction(devicesGroup, ManagementStrings.SuspendNetworkOperations(), OnSuspendAction);
            }

            if(canResume)
            {
                AddListViewItemContextMenuAction(devicesGroup, ManagementStrings.ResumeNetworkOperations(), OnResumeAction);
            }

            if(canWakeUp)
            {
                AddListViewItemContextMenuAction(devicesGroup, ManagementStrings.SyncDevice(), OnWakeupAction);
            }

            // The separator is added whenever the group exists, placed before the restart item
            // whether or not that item follows.
            devicesGroup.AddSeperator();

            if(canReboot)
            {
                AddListViewItemContextMenuAction(devicesGroup, ManagementStrings.RestartDevice(), OnRestartAction);
            }
        }

        /// <summary>
        /// Raises AllowNetOperationsAction with false for the whole selection. OnResumeAction
        /// raises the same event with true.
        /// </summary>
        private void OnSuspendAction()
        {
            if(AllowNetOperationsAction != null)
            {
                AllowNetOperationsAction(GetSelectedDomainObjects(), false);
            }
        }

        private void OnResumeAction()
        {
            if(AllowNetOperationsAction != null)
            {
                AllowNetOperationsAction(GetSelectedDomainObjects(), true);
            }
        }

        /// <summary>
        /// The wake-up and restart handlers pass the full selection list, which may hold several
        /// collections.
        /// </summary>
        private void OnWakeupAction()
        {
            if(WakeupAction != null)
            {
                WakeupAction(GetSelectedDomainObjects());
            }
        }

        private void OnRestartAction()
        {
            if(RestartAction != null)
            {
                RestartAction(GetSelectedDomainObjects());
            }
        }
        public event Action<IList<CollectionInfo>, bool> AllowNetOperationsAction;
        public event Action<IList<CollectionInfo>> WakeupAction;
        public event Action<IList<CollectionInfo>> RestartAction;

        public event Action<CollectionInfo> ProgramFileDiffAction;
        public event Action<CollectionInfo> ProgramFileInventoryAction;

        /// <summary>
        /// Passes only the first selected collection. This menu item is enabled only when exactly
        /// one row is selected, so index 0 is present.
        /// </summary>
        private void OnProgramFileDiffAction()
        {
            if (ProgramFileDiffAction != null)
            {
                ProgramFileDiffAction(GetSelectedDomainObjects()[0]);
            }
        }

        private void OnProgramFileInventoryAction()
        {
            if (ProgramFileInventoryAction != null)
            {
                ProgramFileInventoryAction(GetSelectedDomainObjects()[0]);
            }
        }

        #region ICollectionListView Members
        public event Action Initialize;
        public event Action AddCollectionAction;
        public event Action<IList<CollectionInfo>> AssignBIToCollectionAction;
        public event Action<IList<CollectionInfo>> AssignLayerToCollectionAction;
        public event Action<IList<CollectionInfo>> EnforceBIToCollectionAction;
        public event Action<IList<CollectionInfo>> SetDriverLibraryToCollection;
        public event Action<IList<CollectionInfo>> AssignPolicyToCollectionAction;
        /// <summary>
        /// AddCollectionAction carries no data, since the new collection does not exist yet.
        /// </summary>
        private void OnAddCollectionAction()
        {
            if (AddCollectionAction != null)
            {
                AddCollectionAction();
            }
        }

        /// <summary>
        /// Edits the first selected item; the edit action is enabled only for a single selection.
        /// Activating a row reaches the same event through RowDefaultAction.
        /// </summary>
        private void OnEditCollectionInfoAction()
        {
            if (EditAction != null)
            {
                EditAction(GetSelectedDomainObjects()[0]);
            }
        }

        /// <summary>
        /// The assign-base, update-layers, enforce, driver-library and policy handlers here all
        /// hand the whole current selection to their events.
        /// </summary>
        private void OnAssignBiCollectionAction()
        {
            if (AssignBIToCollectionAction != null)
            {
                AssignBIToCollectionAction(GetSelectedDomainObjects());
            }
        }

        private void OnAssignLayerCollectionAction()
        {
            if (AssignLayerToCollectionAction != null)
            {
                AssignLayerToCollectionAction(GetSelectedDomainObjects());
            }
        }

        private void OnEnforceBiCollectionAction()
        {
            if (EnforceBIToCollectionAction != null)
            {
                EnforceBIToCollectionAction(GetSelectedDomainObjects());
            }
        }

        private void OnSetDriverLibraryToCollectionAction()
        {
            if (SetDriverLibraryToCollection != null)
            {
                SetDriverLibraryToCollection(GetSelectedDomainObjects());
            }
        }

        private void OnAssignPolicyCollectionAction()
        {
            if (AssignPolicyToCollectionAction != null)
            {
                AssignPolicyToCollectionAction(GetSelectedDomainObjects());
            }
        }

        /// <summary>
        /// Calls the same factory method that CreateEditCollectionWindow uses for filtered
        /// collections, but with null instead of a collection.
        /// </summary>
        public IAddCollectionWindow CreateAddCollectionWindow()
        {
            return ClientEnvironment.FormFactory.CreateAddCollectionWindow(null);
        }

        public event Action RemoveAction;

        public event Action<CollectionInfo> EditAction;

        /// <summary>
        /// RemoveAction carries no arguments, unlike the list-based actions. Confirmation text
        /// comes from ShowConfirmDeleteMessage, which reads the selection itself.
        /// </summary>
        private void OnRemoveAction()
        {
            if (RemoveAction != null)
            {
                RemoveAction();
            }
        }

        /// <summary>
        /// A row's default action raises EditAction with that row, whatever the selection count.
        /// </summary>
        protected override void RowDefaultAction(CollectionInfo item)
        {
            if (EditAction != null)
            {
                EditAction(item);
            }
        }

        /// <summary>
        /// Runs the base handling first, then recomputes enabled states from the selection count.
        /// For example, with three rows selected, edit and both program-file actions are disabled
        /// while assign-base, update-layers, enforce, driver-library, policy and delete are
        /// enabled. With none selected, all of them are disabled.
        /// </summary>
        protected override void OnSelectionChanged()
        {
            base.OnSelectionChanged();
            int selectedCount = GetSelectedDomainObjects().Count;

            if (editCollectionInfoAction != null)
                editCollectionInfoAction.Enabled = selectedCount == 1;
            if (programFilesAction != null)
                programFilesAction.Enabled = selectedCount == 1;
            if (programFileInventoryAction != null)
                programFileInventoryAction.Enabled = selectedCount == 1;

            bool hasSelection = selectedCount > 0;
            if (assignPolicyAction != null)
                assignPolicyAction.Enabled = hasSelection;
            if (assignBiAction != null)
                assignBiAction.Enabled = hasSelection;
            if (updateLayersAction != null)
                updateLayersAction.Enabled = hasSelection;
            if (enforceBiAction != null)
                enforceBiAction.Enabled = hasSelection;
            if (setDriversAction != null)
                setDriversAction.Enabled = hasSelection;
            if (removeAction != null)
                removeAction.Enabled = hasSelection;
        }

        /// <summary>
        /// Only the list is copied; the CollectionInfo objects inside it are the same instances the
        /// caller holds.
        /// </summary>
        public void RebuildCollectionTree(IList<CollectionInfo> collections)
        {
            // It better to send a "clone" of the collection to RebuildCollectionTree, since after the first
            // call to RebuildCollectionTree below, modifications made to the collection object would cause
            // a subsequent call to RebuildCollectionTree (called from OnResponseOperationValid) to be invoked
            // with the updated collection instead of the original one which could break the logic in RebuildCollectionTree
            ViewEnvironment.Snapin.Loader.TreePresenter.RebuildCollectionTree(
                new List<CollectionInfo>(collections), ViewEnvironment.ServerIP);
        }

        /// <summary>
        /// Names the first selected collection and passes the total count. It reads element 0, so
        /// it relies on Delete being disabled when nothing is selected.
        /// </summary>
        public bool ShowConfirmDeleteMessage()
        {
            var collection = GetSelectedDomainObjects();
            return ShowConfirmRemoveMessage(collection[0].Name, collection.Count);
        }

        /// <summary>
        /// Returns the user's answer to a confirmation that uses the enforce-all-layers text and
        /// title.
        /// </summary>
        public bool ShowConfirmEnforceBICollectionMessage()
        {
            return SnapIn.ShowConfirmActionMessage(ManagementStrings.YouAreAboutToEnforceAllLayersToAllCvdsInTheCollection(), ManagementStrings.EnforceAllLayers());
        }

        public void ShowEmptyCollectionMessage()
        {
            SnapIn.ShowErrorDialog(ManagementStrings.CollectionIsEmpty(), ManagementStrings.Failed());
        }

        /// <summary>
        /// A collection with a Filter opens the add-collection window seeded with it. One without a
        /// Filter opens the static-collection editor.
        /// </summary>
        public IAddCollectionWindow CreateEditCollectionWindow(CollectionInfo collection)
        {
            if (collection.Filter != null)
                return ClientEnvironment.FormFactory.CreateAddCollectionWindow(collection);
            return ClientEnvironment.FormFactory.CreateEditStaticCollectionWindow(collection);
        }
        #endregion

        protected override string GetTypeName(bool isMultiple)
        {
            // Picks the noun by isMultiple: true gives "collections", false gives "collection".
            return isMultiple ? "collections" : "collection";
        }

        #region Columns
        /// <summary>
        /// Shows the collection name under the COLLECTION_NAME property with a width of 150. Its
        /// SortProperty also serves as the view's default sort.
        /// </summary>
        [Serializable]
        public class IdColumn : GenericColumnInfo<CollectionInfo>
        {
            public IdColumn()
                : base(ElementProperties.COLLECTION_NAME, 150)
            {
            }

            protected override string InnerCalculatePresentedString(CollectionInfo item)
            {
                return item.Name;
            }

            /// <summary>
            /// Clone copies only DisplayName, Size and Visible; any other state comes from the
            /// constructor defaults. The other two column classes clone the same way.
            /// </summary>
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

        [Serializable]
        public class DescriptionColumn : DescriptionColumnBase<CollectionInfo>
        {
            public DescriptionColumn()
                : base(ElementProperties.COLLECTION_DESCRIPTION, 300)
            {
            }

            /// <summary>
            /// A null description is shown as an empty string, so the column never renders null.
            /// </summary>
            protected override string GetDescription(CollectionInfo item)
            {
                return item.Description ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new DescriptionColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class NumOfCVDsColumn : GenericColumnInfo<CollectionInfo>
        {
            /// <summary>
            /// Unlike the other two columns, no width is passed here.
            /// </summary>
            public NumOfCVDsColumn()
                : base(ElementProperties.COLLECTION_CVD_NUMBER)
            {
            }

            /// <summary>
            /// A count of -1 is shown as "Dynamic". Any other value prints as a number; for
            /// example, 25 gives "25".
            /// </summary>
            protected override string InnerCalculatePresentedString(CollectionInfo t)
            {
                return t.NumOfCVDs != -1 ? t.NumOfCVDs.ToString() : "Dynamic";
            }

            public override ColumnInfo Clone()
            {
                return new NumOfCVDsColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }
        #endregion

        /// <summary>
        /// Hashes rows by collection id. Equality comes from DefaultContentComparer, which is given
        /// this view.
        /// </summary>
        public class CollectionInfoContentComparer : DefaultContentComparer<CollectionInfo>
        {
            public CollectionInfoContentComparer(IListView<CollectionInfo> view) : base(view)
            {
            }

            public override int GetHashCode(CollectionInfo obj)
            {
                return obj.CollectionId.GetHashCode();
            }
        }

        public class CollectionInfoIdentityComparer : IIdentityComparer<CollectionInfo>
        {
            /// <summary>
            /// Two nulls are equal and one null is not. Otherwise, rows match when their
            /// CollectionId values are equal, whatever their other fields hold.
            /// </summary>
            public bool Equals(CollectionInfo x, CollectionInfo y)
            {
                if (x == null && y == null)
                    return true;

                if (x == null || y == null)
                    return false;

                return x.CollectionId.Equals(y.CollectionId);
            }

            /// <summary>
            /// Uses the numeric Id directly as the long hash, so rows that Equals treats as equal
            /// get equal hashes.
            /// </summary>
            public long GetHashCode(CollectionInfo obj)
            {
                return obj.CollectionId.Id;
            }

        }
    }
}

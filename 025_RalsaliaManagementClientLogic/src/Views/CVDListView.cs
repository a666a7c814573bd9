/*
 * Builds a list view of CVD records for one management server. It sets up the columns, creates a
 * paged model over the server's CVD query, and passes both to a CvdListPresenter, which
 * OnInitialize returns. Menu and toolbar actions are created only for permissions the user holds
 * on ViewEnvironment.ServerIP, so most action fields can stay null and every later use checks for
 * that. When an action is clicked, a private raiser reads the current selection and fires the
 * matching public event, passing either the whole list or only its first item. OnSelectionChanged
 * recomputes which actions are enabled or visible, and Close removes the filter-refresh handler
 * that OnInitialize added.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

#endregion

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// Subclasses can change the permission set, add web-access, revert and collection items
    /// through the protected virtual hooks, and can reach the protected action fields; the private
    /// fields are managed only here.
    /// </summary>
    public class CVDListView : CVDListViewBase, ICVDListView
    {
        /// <summary>
        /// Filled by OnInitialize and returned unchanged by the DefaultColumns override; columns
        /// stay in the order they were added, with IdColumn first.
        /// </summary>
        protected readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>();
        /// <summary>
        /// The only action created without a permission check, so it is non-null once
        /// InitMenuActions has run.
        /// </summary>
        private IClientAction propertyAction;
        /// <summary>
        /// These action fields stay null unless InitMenuActions created them under a granted
        /// permission, which is why OnSelectionChanged checks each one before setting Enabled or
        /// Visible.
        /// </summary>
        private IClientAction goToDeviceAction;
        private IClientAction goToProxyAction;
        private IClientAction showDevicePropertiesAction;
        private IClientAction goToTransAction;
        private IClientAction showCollectionAction;
        private IClientAction addToCollectionAction;
        private IClientAction suspendAction;
        private IClientAction resumeAction;
        private IClientAction restartAction;
        private IClientAction collectSysAction;
        private IClientAction deleteAction;
        private IClientAction showAlarmAction;
        private IClientAction restoreAction;
        private IClientAction historyAction;
        private IClientAction cancelBIAction;
        private IClientAction showPotentialBrsAction;
        /// <summary>
        /// Kept as a field so OnSelectionChanged can pass the whole Layers group, not just its
        /// items, to GetAllActionEnabled.
        /// </summary>
        private IClientActionGroup layerActionsGroup;
        /// <summary>
        /// Protected so subclasses that override InitMenuActions or the hooks can read or set these
        /// actions; they follow the same rule of staying null unless permitted.
        /// </summary>
        protected IClientAction assignPolicyAction;
        protected IClientAction assignBIAction;
        protected IClientAction runCvdIntegrityAction;
        protected IClientAction updateLayersAction;
        protected IClientAction revertToSnapshotAction;
        protected IClientAction setDriverLibraryAction;
        protected IClientAction enforceAction;
        protected IClientAction wakeupAction;
        protected IClientAction moveToVolumeAction;
        protected IClientAction archiveCvdAction;

        /// <summary>
        /// OnInitialize calls this after the columns are listed and before base.OnInitialize, so an
        /// override that changes DefaultSortBy takes effect before the base setup runs.
        /// </summary>
        protected virtual void InitViewParams()
        {
            DefaultSortBy = new IdColumn().SortProperty;
        }

        protected override IList<ColumnInfo> DefaultColumns
        {
            get { return defaultColumns; }
        }

        /// <summary>
        /// Builds a paging model keyed by PvdId over the server's CVD query and the current
        /// PageProperties. The model gets identity and content comparers, an identity extractor and
        /// a reflection-based copier for ManagementCvdInfo; the content comparer also receives this
        /// view. The model is then wrapped, together with this view, the same server API, a new
        /// Timer and the client file services, in a CvdListPresenter.
        /// </summary>
        protected virtual AbstractPresenter InitView()
        {
            var pagingModel = new PagingModel<ManagementCvdInfo, PvdId>(
                SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateCVDsQuery(), PageProperties,
                new ManagementCvdInfoIdentityComparer(),
                new ManagementCvdInfoContentComparer(this), new ManagementCvdIdentityExtractor(),
                new ReflectionObjectCopier<ManagementCvdInfo>());
            return new CvdListPresenter(this, SnapIn.ManagementApi(ViewEnvironment.ServerIP), pagingModel, new Timer(), ClientEnvironment.GetFileServices());
        }

        #region actions

        #region private

        /// <summary>
        /// Each event below is raised by a matching raiser in the Action Safe Events region or by
        /// InvokeShowBIAssignments. Events typed on a list receive the whole selection; events
        /// typed on one ManagementCvdInfo receive only the first selected item.
        /// </summary>
        public event Action<IList<ManagementCvdInfo>> RestoreAction;

        public event Action<IList<ManagementCvdInfo>> AssignBiAction;

        public event Action<IList<ManagementCvdInfo>> ModifyAppLayersAction;

        public event Action<IList<ManagementCvdInfo>> CancelBiAction;

        public event Action<IList<ManagementCvdInfo>> AssignPolicyAction;

        public event Action<IList<ManagementCvdInfo>> AddToCollectionAction;

        public event Action<ManagementCvdInfo> RunCvdIntegrityAction;

        public event Action<ManagementCvdInfo> ShowAlarmAction;

        public event Action<IList<ManagementCvdInfo>> ArchiveAction;

        /// <summary>
        /// Virtual, unlike the others. OnShowCollectionsAction raises it with the first selected
        /// CVD and whether the user holds ChangeCollections on this server at click time.
        /// </summary>
        public virtual event Action<ManagementCvdInfo, bool> ShowCollectionsAction;

        public event Action<IList<ManagementCvdInfo>> SetDriverLibraryAction;

        public event Action<IList<ManagementCvdInfo>> EnforceAction;

        public event Action<IList<ManagementCvdInfo>> SuspendAction;

        public event Action<IList<ManagementCvdInfo>> ResumeAction;

        public event Action<IList<ManagementCvdInfo>> WakeupAction;

        public event Action<IList<ManagementCvdInfo>> RestartAction;

        public event Action<IList<ManagementCvdInfo>> SysReportAction;

        public event Action<ManagementCvdInfo> GoToBIAssignments;

        /// <summary>
        /// Raised through the protected OnWebAccessAction, which subclasses call from items they
        /// add in AddWebAccessActions; the bool is passed through unchanged.
        /// </summary>
        public event Action<IList<ManagementCvdInfo>, bool> WebAccessAction;

        public event Action<IList<ManagementCvdInfo>> ProgramFileDiffAction;

        public event Action<IList<ManagementCvdInfo>> CvdProgramFileInventoryAction;

        public event Action<ManagementCvdInfo> RevertSnapshotAction;

        public event Action<ManagementCvdInfo> GoToDeviceAction;

        public event Action<ManagementCvdInfo> ShowDevicePropertiesAction;

        public event Action<ManagementCvdInfo> GoToProxyAction;

        public event Action<ManagementCvdInfo> ShowPotentialBrsAction;

        /// <summary>
        /// The delete confirmation uses the first selected CVD's name and the selection count, so
        /// it needs at least one selected CVD; the last argument is passed as null.
        /// </summary>
        public override bool ShowConfirmActionMessage()
        {
            IList<ManagementCvdInfo> selectedCvds = GetSelectedDomainObjects();
            return ShowConfirmDeleteMessage(selectedCvds[0].Name, selectedCvds.Count, null);
        }

        /// <summary>
        /// Copies the event to a local before the null check, so the delegate that is invoked is
        /// the one that was checked; it raises the event with the first selected CVD.
        /// </summary>
        private void InvokeShowBIAssignments()
        {
            Action<ManagementCvdInfo> raiseEvent = GoToBIAssignments;
            if (raiseEvent != null)
            {
                raiseEvent(GetSelectedDomainObjects()[0]);
            }
        }

        #endregion

        #endregion

        #region ICVDListView members

        /// <summary>
        /// Creates the collection window from the form factory, then a chooser presenter.
        /// InitControl binds the presenter to the window's CollectionControl before InitCollections
        /// loads the collections for pvdId. The window is returned without being shown, and the
        /// presenter is handed back through the out parameter.
        /// </summary>
        public ICollectionWindow CreateCollectionWizard(PvdId pvdId, IManagementApi managementApi, bool manage,
                                                        out ICollectionChooserPresenter presenter)
        {
            ICollectionWindow collectionWindow = ClientEnvironment.FormFactory.CreateCollectionWindow(manage);
            presenter = new CollectionChooserPresenter(SnapIn, managementApi, ServerIP);
            presenter.InitControl(collectionWindow.CollectionControl);
            presenter.InitCollections(pvdId);
            return collectionWindow;
        }

        /// <summary>
        /// Generic confirmation for any action object, built from the first selected CVD's name and
        /// the selection count; like the delete form, it needs a non-empty selection.
        /// </summary>
        public bool ShowConfirmActionMessage(object action)
        {
            IList<ManagementCvdInfo> selectedCvds = GetSelectedDomainObjects();
            return ShowConfirmActionMessage(action, selectedCvds[0].Name, selectedCvds.Count, null);
        }

        /// <summary>
        /// This confirmation and the next use fixed text and do not read the selection, so they
        /// work with nothing selected.
        /// </summary>
        public bool ShowConfirmRemoveFromCollectionMessage()
        {
            return SnapIn.ShowConfirmActionMessage(
                ManagementStrings.YouAreAboutToRemoveCvdsFromACollection(),
                ManagementStrings.RemoveFromCollection());
        }

        public bool ShowConfirmDeleteCollectionMessage()
        {
            return SnapIn.ShowConfirmActionMessage(
                ManagementStrings.YouAreAboutToDeleteACollection(),
                ManagementStrings.DeleteACollection());
        }

        /// <summary>
        /// Shows the same archive confirmation as the archive action, so it also needs a non-empty
        /// selection.
        /// </summary>
        public bool ShowConfirmArchiveMessage()
        {
            // Passes the archive label as the action object to the selection-based overload.
            return ShowConfirmActionMessage(ManagementStrings.Archive());
        }

        #endregion

        /// <summary>
        /// Order matters: the columns are listed first, then InitViewParams sets the default sort,
        /// base.OnInitialize runs, InitView creates the presenter, InitMenuActions builds the
        /// menus, and finally the filter-refresh handler is attached.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            // IdColumn takes no argument; the next eleven columns are constructed with true.
            defaultColumns.Add(new IdColumn());
            defaultColumns.Add(new NameColumn(true));
            defaultColumns.Add(new DeviceUserNameColumn(true));
            defaultColumns.Add(new CVDAlarmColumn(true));
            defaultColumns.Add(new DeviceConnectedColumn(true));
            defaultColumns.Add(new DeviceClientStatusColumn(true));
            defaultColumns.Add(new DeviceOperationProgressColumn(true));
            defaultColumns.Add(new PolicyColumn(true));
            defaultColumns.Add(new ActualBIColumn(true));
            defaultColumns.Add(new UploadTimeColumn(true));
            defaultColumns.Add(new SizeColumn(true));
            defaultColumns.Add(new ComplianceColumn(true));

            // From here the flag is false, except CommentColumn, which gets true; VolumeColumn
            // also takes a second argument of true.
            defaultColumns.Add(new DeviceUploadTotalByteCountColumn(false));
            defaultColumns.Add(new DeviceUploadTotalByteDoneColumn(false));
            defaultColumns.Add(new DeviceDownloadTotalByteCountColumn(false));
            defaultColumns.Add(new DeviceDownloadTotalByteDoneColumn(false));
            defaultColumns.Add(new DeviceUploadTotalFileCountColumn(false));
            defaultColumns.Add(new DeviceUploadTotalFileDoneColumn(false));
            defaultColumns.Add(new DeviceDownloadTotalFileCountColumn(false));
            defaultColumns.Add(new DeviceDownloadTotalFileDoneColumn(false));
            defaultColumns.Add(new DeviceLastDownloadTimeColumn(false));
            defaultColumns.Add(new DeviceConnectTimeColumn(false));
            defaultColumns.Add(new MachineVersionColumn(false));
            defaultColumns.Add(new FileCountColumn(false));
            defaultColumns.Add(new DeviceVendorColumn(false));
            defaultColumns.Add(new DeviceVersionColumn(false));
            defaultColumns.Add(new DeviceModelColumn(false));
            defaultColumns.Add(new DeviceOsColumn(false));
            defaultColumns.Add(new OsLicenseColumn(false));
            defaultColumns.Add(new DeviceLaptopColumn(false));
            defaultColumns.Add(new BuildVersionColumn(false));
            defaultColumns.Add(new DeviceProxyColumn(false));
            defaultColumns.Add(new VolumeColumn(false, true));
            defaultColumns.Add(new CommentColumn(true));
            defaultColumns.Add(new BRColumn(false));
            defaultColumns.Add(new RateColumn(false));
            defaultColumns.Add(new IpAddressV4Column(false));

            InitViewParams();
            base.OnInitialize();
            AbstractPresenter presenter = InitView();
            InitMenuActions();
            // Paired with the removal in Close; it is attached only after base.OnInitialize and
            // the menus are set up.
            dataListControl.EditFiltersControl.RefreshFilterControlData += RefreshFilterControlData;
            return presenter;
        }

        public override void Close()
        {
            // Detaching before base.Close keeps the filter control from calling back into a closed
            // view.
            dataListControl.EditFiltersControl.RefreshFilterControlData -= RefreshFilterControlData;
            base.Close();
        }

        /// <summary>
        /// Default permission set. Subclasses can call the five-argument overload with different
        /// UserActions for policy, base layer, delete, archive and driver library.
        /// </summary>
        protected virtual void InitMenuActions()
        {
            InitMenuActions(UserActions.AssignPolicy, UserActions.AssignBaseImage, UserActions.DeleteCvd,
                            UserActions.ArchiveCvd, UserActions.SetDriverLibrary);
        }

        /// <summary>
        /// Adds sections in a fixed order: Layers group, enforce and driver library, alarm,
        /// Programs, revert and restore, Device group, Manage group, History group, the web-access
        /// hook, then Properties. manuItemAdded decides whether a separator follows a section. It
        /// keeps its value across sections except where it is reassigned, so a section that added
        /// nothing can still be followed by a separator when an earlier section added items.
        /// </summary>
        protected void InitMenuActions(UserActions assignPolicy, UserActions assignBI, UserActions deleteCvd,
                                       UserActions archiveAction, UserActions setDrvierLibrary)
        {
            bool manuItemAdded = false;
            // Created through the form factory instead of AddSelectionActionGroup, so it is
            // attached to ContextMenu further down, and only if something was put in it.
            layerActionsGroup = ClientEnvironment.FormFactory.CreateActionGroup(ManagementStrings.Layers());

            // View Assignments needs both ViewBaseImages and ViewCvds. Its action object is not
            // stored because nothing enables or disables it later.
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewBaseImages) &&
                UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewCvds))
            {
                AddListViewItemContextMenuAction(layerActionsGroup, ManagementStrings.ViewAssignments(),
                                                 InvokeShowBIAssignments);
                manuItemAdded = true;
            }

            // The assign-base-layer and update-app-layers items both depend on the assignBI
            // permission passed in, and both get toolbar icons.
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, assignBI))
            {
                assignBIAction = AddListViewItemContextMenuAndToolbarAction(layerActionsGroup,
                                                                             ManagementStrings.AssignBaseLayerDots(),
                                                                             OnAssignBiAction,
                                                                             ToolbarIcon.AssignBI);
                updateLayersAction = AddListViewItemContextMenuAndToolbarAction(layerActionsGroup,
                                                                                ManagementStrings
                                                                                    .UpdateAppLayersDots(),
                                                                                OnModifyAppLayersAction,
                                                                                ToolbarIcon.UpdateAppLayers);
                manuItemAdded = true;
            }
            // Checks the same assignBI permission again; when the block above already added items,
            // a separator comes before Cancel Pending Layers.
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, assignBI))
            {
                if (manuItemAdded)
                {
                    layerActionsGroup.AddSeperator();
                }
                cancelBIAction = AddListViewItemContextMenuAction(layerActionsGroup,
                                                                  ManagementStrings.CancelPendingLayers(),
                                                                  OnCancelBiAction);
                manuItemAdded = true;
            }
            // The Layers group is attached only when at least one of its items was added.
            if (manuItemAdded)
            {
                ContextMenu.AddActionGroup(layerActionsGroup);
            }
            // Enforce and driver library go straight into the context menu, outside any group.
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, assignBI))
            {
                enforceAction = AddListViewItemContextMenuAction(ManagementStrings.EnforceAllLayers(),
                                                                 OnEnforceAction);
                manuItemAdded = true;
            }
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, setDrvierLibrary))
            {
                setDriverLibraryAction = AddListViewItemContextMenuAction(ManagementStrings.ApplyDriverLibrary(),
                                                                          OnSetDriverLibraryAction);
                manuItemAdded = true;
            }

            // Example: with only the assignBI permission, the flag is already true here, so a
            // separator is added here and another after the alarm block, even if ViewCvds is not
            // granted.
            if (manuItemAdded)
            {
                AddSelectionActionSeparator();
            }

            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewCvds))
            {
                showAlarmAction = AddListViewItemContextMenuAction(ManagementStrings.ShowAlarm(),
                                                                   OnShowAlarmAction);
                manuItemAdded = true;
            }

            if (manuItemAdded)
            {
                AddSelectionActionSeparator();
            }

            // The Programs group is created whether or not any of its items pass the permission
            // checks below.
            IClientActionGroup programActionsGroup = AddSelectionActionGroup(ManagementStrings.Programs());

            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewCvds))
            {
                AddListViewItemContextMenuAction(programActionsGroup, ManagementStrings.CvdProgramFileInventoy(),
                                                 OnCvdProgramFileInventoryActionAction);
                manuItemAdded = true;
            }

            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewBaseImages) &&
                UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewCvds))
            {
                AddListViewItemContextMenuAction(programActionsGroup, ManagementStrings.CompareProgramsWithLayers(),
                                                 OnProgramFileDiffAction);
                manuItemAdded = true;
            }
            if (manuItemAdded)
            {
                AddSelectionActionSeparator();
            }

            // Reassigns the flag from AddRevertAction; passing false means only that method's own
            // result counts. Restore then checks the same RestoreDevice permission.
            manuItemAdded = AddRevertAction(false);
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.RestoreDevice))
            {
                restoreAction = AddListViewItemContextMenuAction(ManagementStrings.Restore(),
                                                                 OnRestoreAction);
                manuItemAdded = true;
            }
            if (manuItemAdded)
            {
                AddSelectionActionSeparator();
            }
            IClientActionGroup device = AddSelectionActionGroup(ManagementStrings.Device());

            // Reset so the Device group's separator depends only on the five items below. Each
            // helper returns true when it added its item and otherwise leaves its out field null.
            manuItemAdded = false;
            manuItemAdded |= AddListViewItemContextMenuActionByPermission(device, out suspendAction,
                                                                          UserActions.SuspendDevice,
                                                                          ManagementStrings
                                                                              .SuspendNetworkOperations(),
                                                                          OnSuspendAction);
            manuItemAdded |= AddListViewItemContextMenuActionByPermission(device, out resumeAction,
                                                                          UserActions.ResumeDevice,
                                                                          ManagementStrings.ResumeNetworkOperations(),
                                                                          OnResumeAction);
            // Sync is the only item in this block that also gets a toolbar icon.
            manuItemAdded |= AddListViewItemContextMenuActionAndToolbarByPermission(device, out wakeupAction,
                                                                                    UserActions.WakeupDevice,
                                                                                    ManagementStrings.SyncDevice(),
                                                                                    OnWakeupAction,
                                                                                    ToolbarIcon.Sync);
            manuItemAdded |= AddListViewItemContextMenuActionByPermission(device, out restartAction,
                                                                          UserActions.RestartDevice,
                                                                          ManagementStrings.RestartDevice(),
                                                                          OnRestartAction);
            manuItemAdded |= AddListViewItemContextMenuActionByPermission(device, out collectSysAction,
                                                                          UserActions.SysReport,
                                                                          ManagementStrings.CollectSysReport() + "...",
                                                                          OnCollectionSysReportAction);

            if (manuItemAdded)
            {
                device.AddSeperator();
            }

            // Reset again so the separator after the navigation items depends only on ViewDevices.
            manuItemAdded = false;
            // All four navigation items share the ViewDevices permission.
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewDevices))
            {
                goToDeviceAction = AddListViewItemContextMenuAction(device,
                                                                    ManagementStrings.GoToDevice(), OnGoToDeviceAction);
                goToProxyAction = AddListViewItemContextMenuAction(device,
                                                                   ManagementStrings.GoToProxy(), OnGoToProxyAction);
                showPotentialBrsAction = AddListViewItemContextMenuAction(device,
                                                                          ManagementStrings.ShowPotentialBrs(),
                                                                          OnShowPotentialBrsAction);
                showDevicePropertiesAction = AddListViewItemContextMenuAction(device,
                                                                              ManagementStrings.DeviceProperties(),
                                                                              OnShowDevicePropertiesAction);
                manuItemAdded = true;
            }
            if (manuItemAdded)
            {
                AddSelectionActionSeparator();
            }

            // Built through the form factory like the Layers group, so it is added to ContextMenu
            // only at the end, and only when it is not empty.
            IClientActionGroup manageActionGroup = ClientEnvironment.FormFactory.CreateActionGroup(ManagementStrings.ManageCvd());

            // The flag now starts from the collection items alone; AddCollectionActions returns
            // false without ChangeCollections.
            manuItemAdded = AddCollectionActions(manageActionGroup);

            if (manuItemAdded)
            {
                manageActionGroup.AddSeperator();
            }
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, assignPolicy))
            {
                assignPolicyAction = AddListViewItemContextMenuAndToolbarAction(manageActionGroup,
                                                                                 ManagementStrings.AssignCvdPolicyDots(),
                                                                                 OnAssignPolicyAction,
                                                                                 ToolbarIcon.AssignPolicy);
                manuItemAdded = true;
            }
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.MoveCvd))
            {
                moveToVolumeAction = AddListViewItemContextMenuAction(manageActionGroup,
                                                                      ManagementStrings.MoveToADifferentVolumeDots(),
                                                                      OnMoveAction);
                manuItemAdded = true;
            }
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, archiveAction))
            {
                archiveCvdAction = AddListViewItemContextMenuAction(manageActionGroup,
                                                                    ManagementStrings.Archive(),
                                                                    OnArchiveAction);
                manuItemAdded = true;
            }
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.RunCvdIntegrity))
            {
                runCvdIntegrityAction = AddListViewItemContextMenuAction(manageActionGroup,
                                                                         ManagementStrings.RunCvdIntegrity(),
                                                                         OnRunCvdIntegrityAction);
                manuItemAdded = true;
            }

            // Separates delete from the other manage items when any of those were added.
            if (manuItemAdded)
            {
                manageActionGroup.AddSeperator();
            }
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, deleteCvd))
            {
                deleteAction = AddListViewItemContextMenuAndToolbarAction(
                    manageActionGroup,
                    ManagementStrings.DeleteFromInventory(), OnRemoveAction, ToolbarIcon.Delete);
                manuItemAdded = true;
            }

            // The flag is set whenever any manage item was added since the reset, so the group is
            // attached only when it holds at least one item.
            if (manuItemAdded)
            {
                ContextMenu.AddActionGroup(manageActionGroup);
            }

            // The history items do not touch the flag, and no separator follows them.
            IClientActionGroup historyActionGroup = AddSelectionActionGroup(ManagementStrings.History());

            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewCvds))
            {
                historyAction = AddListViewItemContextMenuAction(historyActionGroup, ManagementStrings.TimeLine(),
                                                                 OnViewHistoryAction);
            }
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewTransactions))
            {
                goToTransAction = AddListViewItemContextMenuAction(historyActionGroup,
                                                                   ManagementStrings.GoToTransactions(),
                                                                   OnGoToTransactionsAction);
            }

            // Hook for subclasses; empty here.
            AddWebAccessActions();
            // Properties is added without a permission check, as the last item, with a toolbar
            // icon.
            propertyAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Properties(),
                                                                         OnShowPropertiesAction,
                                                                         ToolbarIcon.Props);
        }

        protected virtual void AddWebAccessActions()
        {
        }

        /// <summary>
        /// Returns actionsAdded unchanged when RestoreDevice is not granted and true when the
        /// revert item is added, so callers can fold the result into their own flag. Subclasses can
        /// override it to add a different item or none.
        /// </summary>
        protected virtual bool AddRevertAction(bool actionsAdded)
        {
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.RestoreDevice))
            {
                revertToSnapshotAction = AddListViewItemContextMenuAction(ManagementStrings.RevertToSnapshot(), OnRevertSnapshotAction);
                actionsAdded = true;
            }
            return actionsAdded;
        }
        
        /// <summary>
        /// Raises the event with the first selected CVD only; OnSelectionChanged enables the revert
        /// item only when exactly one CVD is selected.
        /// </summary>
        private void OnRevertSnapshotAction()
        {
            if (RevertSnapshotAction != null)
            {
                RevertSnapshotAction(GetSelectedDomainObjects()[0]);
            }
        }       

        /// <summary>
        /// Permission-gated wrapper. When permitted, it adds the item with a toolbar icon to the
        /// group and returns true; otherwise it sets the out field to null and returns false, which
        /// the later null checks rely on.
        /// </summary>
        private bool AddListViewItemContextMenuActionAndToolbarByPermission(IClientActionGroup actionGroup, out IClientAction action, UserActions userAction, string displayName, Action actionEventRaiser, ToolbarIcon icon)
        {
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, userAction))
            {
                action = AddListViewItemContextMenuAndToolbarAction(actionGroup, displayName, actionEventRaiser, icon);
                return true;
            }
            action = null;
            return false;
        }

        /// <summary>
        /// Same as the helper above, but without a toolbar icon.
        /// </summary>
        private bool AddListViewItemContextMenuActionByPermission(IClientActionGroup actionGroup, out IClientAction action, UserActions userAction, string displayName, Action actionEventRaiser)
        {
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, userAction))
            {
                action = AddListViewItemContextMenuAction(actionGroup, displayName, actionEventRaiser);
                return true;
            }
            action = null;
            return false;
        }    

        /// <summary>
        /// Without ChangeCollections it returns false and leaves both collection fields null.
        /// Otherwise it creates both items, enables them explicitly, calls
        /// AddSpecificCollectionActions and returns true. EnableCollectionAction later controls
        /// their visibility, not their enabled state.
        /// </summary>
        protected virtual bool AddCollectionActions(IClientActionGroup actionGroup)
        {
            if (!UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ChangeCollections))
            {
                return false;
            }
            addToCollectionAction = AddListViewItemContextMenuAction(actionGroup,
                                                                     ManagementStrings.AddToCollections() + "...",
                                                                     OnAddToCollectionAction);
            addToCollectionAction.Enabled = true;

            showCollectionAction = AddListViewItemContextMenuAction(actionGroup,
                                                                    ManagementStrings.ManageCollections() + "...",
                                                                    OnShowCollectionsAction);
            showCollectionAction.Enabled = true;
            AddSpecificCollectionActions(actionGroup);
            return true;
        }

        /// <summary>
        /// Hook for subclasses to add more items to the Manage group; empty here.
        /// </summary>
        protected virtual void AddSpecificCollectionActions(IClientActionGroup actionGroup)
        {
        }

        #region Action Safe Events

        /// <summary>
        /// Each raiser below checks its event for null and then passes either the full selection
        /// or, for single-item events, element 0 of it.
        /// </summary>
        private void OnSetDriverLibraryAction()
        {
            if (SetDriverLibraryAction != null) SetDriverLibraryAction(GetSelectedDomainObjects());
        }

        private void OnEnforceAction()
        {
            if (EnforceAction != null) EnforceAction(GetSelectedDomainObjects());
        }

        private void OnSuspendAction()
        {
            if (SuspendAction != null) SuspendAction(GetSelectedDomainObjects());
        }

        private void OnResumeAction()
        {
            if (ResumeAction != null) ResumeAction(GetSelectedDomainObjects());
        }

        private void OnWakeupAction()
        {
            if (WakeupAction != null) WakeupAction(GetSelectedDomainObjects());
        }

        private void OnRestartAction()
        {
            if (RestartAction != null) RestartAction(GetSelectedDomainObjects());
        }

        private void OnCollectionSysReportAction()
        {
            if (SysReportAction != null) SysReportAction(GetSelectedDomainObjects());
        }

        private void OnProgramFileDiffAction()
        {
            if (ProgramFileDiffAction != null) ProgramFileDiffAction(GetSelectedDomainObjects());
        }

        private void OnCvdProgramFileInventoryActionAction()
        {
            if (CvdProgramFileInventoryAction != null) CvdProgramFileInventoryAction(GetSelectedDomainObjects());
        }
        
        /// <summary>
        /// Its item is visible only for a single selection, set in EnableCollectionAction; the
        /// permission is read again at click time and passed as the bool.
        /// </summary>
        private void OnShowCollectionsAction()
        {
            if (ShowCollectionsAction != null)
                ShowCollectionsAction(GetSelectedDomainObjects()[0], UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ChangeCollections));
        }

        private void OnRestoreAction()
        {
            if (RestoreAction != null) RestoreAction(GetSelectedDomainObjects());
        }

        private void OnAssignBiAction()
        {
            if (AssignBiAction != null) AssignBiAction(GetSelectedDomainObjects());
        }

        /// <summary>
        /// Single-item event; OnSelectionChanged enables this item only when exactly one CVD is
        /// selected.
        /// </summary>
        private void OnRunCvdIntegrityAction()
        {
            if (RunCvdIntegrityAction != null) RunCvdIntegrityAction(GetSelectedDomainObjects()[0]);
        }

        private void OnModifyAppLayersAction()
        {
            if (ModifyAppLayersAction != null) ModifyAppLayersAction(GetSelectedDomainObjects());
        }

        /// <summary>
        /// Passes only the first selected CVD. Its item is first set for a single selection, then
        /// passed to GetAllActionEnabled with an AlarmTriggered predicate whenever anything is
        /// selected.
        /// </summary>
        private void OnShowAlarmAction()
        {
            if (ShowAlarmAction != null) ShowAlarmAction(GetSelectedDomainObjects()[0]);
        }

        private void OnCancelBiAction()
        {
            if (CancelBiAction != null) CancelBiAction(GetSelectedDomainObjects());
        }

        private void OnAssignPolicyAction()
        {
            if (AssignPolicyAction != null) AssignPolicyAction(GetSelectedDomainObjects());
        }

        private void OnAddToCollectionAction()
        {
            if (AddToCollectionAction != null) AddToCollectionAction(GetSelectedDomainObjects());
        }

        private void OnArchiveAction()
        {
            if (ArchiveAction != null) ArchiveAction(GetSelectedDomainObjects());
        }

        /// <summary>
        /// The four device navigation raisers pass the first selected CVD. Their items are enabled
        /// only for a single selection, with extra conditions for proxy and potential BRs.
        /// </summary>
        private void OnGoToDeviceAction()
        {
            if (GoToDeviceAction != null) GoToDeviceAction(GetSelectedDomainObjects()[0]);
        }

        private void OnGoToProxyAction()
        {
            if (GoToProxyAction != null) GoToProxyAction(GetSelectedDomainObjects()[0]);
        }

        private void OnShowPotentialBrsAction()
        {
            if (ShowPotentialBrsAction != null) ShowPotentialBrsAction(GetSelectedDomainObjects()[0]);
        }

        private void OnShowDevicePropertiesAction()
        {
            if (ShowDevicePropertiesAction != null) ShowDevicePropertiesAction(GetSelectedDomainObjects()[0]);
        }

        /// <summary>
        /// Raises no event. It stores the first selected CVD's PvdId in this server's shared view
        /// request args before navigating to the TransactionsCompliance node.
        /// </summary>
        private void OnGoToTransactionsAction()
        {
            SnapIn.GetViewRequestArgs(ViewEnvironment.ServerIP).TransactionPvdId = GetSelectedDomainObjects()[0].PvdId;
            ViewEnvironment.GoToNode(NodeType.TransactionsCompliance);
        }

        /// <summary>
        /// Protected so subclass items created in AddWebAccessActions can raise WebAccessAction
        /// with the whole selection and their allow flag.
        /// </summary>
        protected void OnWebAccessAction(bool allow)
        {
            if (WebAccessAction != null) WebAccessAction(GetSelectedDomainObjects(), allow);
        }

        #endregion

        /// <summary>
        /// Consumes a one-shot selection request. If this server's view request args carry a
        /// CvdInfo, that row is selected after the rebuild and the field is cleared, so later
        /// rebuilds do not select it again.
        /// </summary>
        public override void AfterRebuildView()
        {
            base.AfterRebuildView();
            IViewRequest sessionArgs = SnapIn.GetViewRequestArgs(ViewEnvironment.ServerIP);
            if (sessionArgs.CvdInfo != null)
            {
                SetSelected(sessionArgs.CvdInfo);
                sessionArgs.CvdInfo = null;
            }
        }

        /// <summary>
        /// Matches rows with ManagementCvdInfoIdentityComparer, the same comparer type the paging
        /// model uses for identity, so the requested item need not be the same object as the listed
        /// row.
        /// </summary>
        private void SetSelected(ManagementCvdInfo item)
        {
            dataListControl.SetSelected(item, new ManagementCvdInfoIdentityComparer());
        }

        /// <summary>
        /// Re-evaluates every stored action after the base handling. Any selection enables assign
        /// policy, delete, driver library, move and archive. Exactly one selected CVD enables
        /// properties, history, device navigation, transactions, revert, integrity and alarm.
        /// </summary>
        protected override void OnSelectionChanged()
        {
            base.OnSelectionChanged();
            IList<ManagementCvdInfo> selectedCvds = GetSelectedDomainObjects();
            bool anyCvd = selectedCvds.Count > 0;
            if (assignPolicyAction != null)
            {
               assignPolicyAction.Enabled = anyCvd;
            }
           
            if (deleteAction != null)
            {
                deleteAction.Enabled = anyCvd;
            }

            if (restoreAction != null)
            {
                // Example: one CVD whose DevicePending equals PendingRestore enables Restore; two
                // such CVDs do not.
                restoreAction.Enabled = selectedCvds.Count == 1 && selectedCvds[0].DevicePending == (int)PendingState.PendingRestore;
            }

            bool oneCvdSelected = selectedCvds.Count == 1;
            if (propertyAction != null)
            {
                propertyAction.Enabled = oneCvdSelected;
            }
            if (historyAction != null)
            {
                historyAction.Enabled = oneCvdSelected;
            }
            if (goToDeviceAction != null)
            {
                goToDeviceAction.Enabled = oneCvdSelected;
            }
            if (showDevicePropertiesAction != null)
            {
                showDevicePropertiesAction.Enabled = oneCvdSelected;
            }
            if (goToTransAction != null)
            {
                goToTransAction.Enabled = oneCvdSelected;
            }
            if (revertToSnapshotAction != null)
            {
                revertToSnapshotAction.Enabled = oneCvdSelected;
            }
            if (setDriverLibraryAction != null)
            {
                setDriverLibraryAction.Enabled = selectedCvds.Count > 0;
            }
            if (goToProxyAction != null)
            {
                // Needs a single CVD that has a BranchReflectorId.
                goToProxyAction.Enabled = oneCvdSelected && selectedCvds[0].BranchReflectorId != null;
            }
            if (showPotentialBrsAction != null)
            {
                // Equivalent to not Proxy or ProxyPause: a non-proxy CVD enables it, and a proxy
                // enables it only while ProxyPause is true.
                showPotentialBrsAction.Enabled = oneCvdSelected && (!selectedCvds[0].Proxy || (selectedCvds[0].Proxy && selectedCvds[0].ProxyPause));
            }
            if (runCvdIntegrityAction != null)
            {
                runCvdIntegrityAction.Enabled = oneCvdSelected;
            }
            if (showAlarmAction != null)
            {
                showAlarmAction.Enabled = oneCvdSelected;
            }
            if (moveToVolumeAction != null)
            {
                moveToVolumeAction.Enabled = anyCvd;
            }
            if (archiveCvdAction != null)
            {
                archiveCvdAction.Enabled = anyCvd;
            }
            // Collection items are handled by a virtual method so subclasses can change their
            // visibility rules.
            EnableCollectionAction(selectedCvds);

            // The state-based items are recalculated only for a non-empty selection. With nothing
            // selected, only wakeupAction is disabled, and the others keep their last Enabled
            // value.
            if (selectedCvds.Count > 0)
            {
                ManagementCvdInfo baseCvd = selectedCvds[0];
                // Guards against a null first entry in the list.
                if (baseCvd != null)
                {
                    // With mixed container states, suspend, wakeup and resume are all enabled;
                    // with one shared state, only the matching items are. Example: two Resumed
                    // CVDs enable suspend and wakeup and disable resume, while one Resumed plus
                    // one ManuallySuspended enables all three.
                    var allSameContainerState = GetAllSameContainerState(baseCvd, selectedCvds);

                    var somethingStartedEnabled = !allSameContainerState || baseCvd.ContainerState == (int)ContainerMode.Resumed;
                    if (suspendAction != null)
                    {
                        suspendAction.Enabled = somethingStartedEnabled;
                    }
                    if (wakeupAction != null)
                    {
                        wakeupAction.Enabled = somethingStartedEnabled;
                    }
                    if (resumeAction != null)
                    {
                        resumeAction.Enabled = !allSameContainerState || baseCvd.ContainerState == (int)ContainerMode.ManuallySuspended;
                    }
                    if (restartAction != null)
                    {
                        // Restart is enabled for any non-empty selection.
                        restartAction.Enabled = true;
                    }

                    // Each call passes GetAllActionEnabled an action, or the Layers group, and a
                    // per-CVD predicate. These calls run after the simpler rules above, so
                    // showAlarmAction's single-selection setting is followed by its call here. The
                    // enforce predicate requires an actual base image and no pending one.
                    GetAllActionEnabled(enforceAction, selectedCvds, cvdinfo => cvdinfo.ActualBaseImage != null && cvdinfo.PendingBaseImage == null);

                    GetAllActionEnabled(showAlarmAction, selectedCvds, cvdinfo => cvdinfo.AlarmTriggered);

                    // Update layers checks for an actual or a pending base image; cancel checks
                    // for a pending one.
                    GetAllActionEnabled(updateLayersAction, selectedCvds, cvdinfo => cvdinfo.ActualBaseImage != null || cvdinfo.PendingBaseImage != null);

                    GetAllActionEnabled(cancelBIAction, selectedCvds, cvdinfo => cvdinfo.PendingBaseImage != null);

                    // The Layers group and the assign item use the same OS support check, with
                    // OsVersion cast to OSVersion.
                    GetAllActionEnabled(layerActionsGroup, selectedCvds, cvdinfo => OsVersionUtils.SupportsBaseImage((OSVersion)cvdinfo.OsVersion));

                    GetAllActionEnabled(assignBIAction, selectedCvds, cvdinfo => OsVersionUtils.SupportsBaseImage((OSVersion)cvdinfo.OsVersion)); 
                }
            }
            else
            {
                if (wakeupAction != null)
                {
                    wakeupAction.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Compares every CVD's ContainerState with the base one. The caller passes element 0 as
        /// the base, so a single selection always yields true.
        /// </summary>
        private static bool GetAllSameContainerState(ManagementCvdInfo baseContainerInfo,
                                                     IEnumerable<ManagementCvdInfo> selectedCvds)
        {
            return selectedCvds.All(containerInfo => containerInfo.ContainerState == baseContainerInfo.ContainerState);
        }

        /// <summary>
        /// Sets Visible, not Enabled: Manage Collections shows only for exactly one CVD and Add to
        /// Collections only for two or more. With one CVD selected only Manage Collections is
        /// shown, and with none both are hidden.
        /// </summary>
        protected virtual void EnableCollectionAction(IList<ManagementCvdInfo> selectedCvds)
        {
            if (showCollectionAction != null)
            {
                showCollectionAction.Visible = selectedCvds.Count == 1;
            }
            if (addToCollectionAction != null)
            {
                addToCollectionAction.Visible = selectedCvds.Count > 1;
            }
        }
    }
}

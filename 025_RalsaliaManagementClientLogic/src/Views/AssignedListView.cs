/*
 * Lists assigned devices in a paged table and builds the context-menu and toolbar actions the
 * signed-in user's permissions allow. Each action, when clicked, raises an event carrying the
 * current selection. OnInitialize sets the sort column, runs the base initialization, creates the
 * presenter through Init, then adds the permitted actions with separators and a branch-reflector
 * group. After that, every selection change runs UpdateActionEnabling, which turns each created
 * action on or off from the selected devices' State, Proxy, ProxyPause, PvdRef and OS version. The
 * nested column classes each turn one ContainerInfo value into the text a table cell shows.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using System.Linq;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// Extends DeviceListView with device actions, and with columns that read ContainerInfo values
    /// for devices whose containers are of the assigned type.
    /// </summary>
    public class AssignedListView : DeviceListView, IAssignedListView
    {
        /// <summary>
        /// These action fields stay null when the user lacks the permission, so every later read of
        /// them is guarded by a null check.
        /// </summary>
        private IClientAction suspendAction;
        private IClientAction resumeAction;
        private IClientAction wakeupAction;
        private IClientAction restartAction;
        private IClientAction goToCvdAction;
        private IClientAction enableProxyAction;
        /// <summary>
        /// Unlike the other action fields these two are protected, so a subclass that overrides
        /// AddProxyActions or the menu setup can assign or read them.
        /// </summary>
        protected IClientAction disableProxyAction;
        protected IClientAction showPotentialBrsAction;

        /// <summary>
        /// Builds a new column list on every call, so each view owns its own column objects. For
        /// the nested column classes below, the bool argument is passed to the base as the column's
        /// visibility.
        /// </summary>
        private static IList<ColumnInfo> CreateDefaultColumns()
        {
            return new List<ColumnInfo>
                       {
                           new IdColumn(),
                           new NameColumn(true),
                           new UserNameColumn(true),
                           new OsColumn(true),
                           new VendorColumn(true),
                           new VersionColumn(true),
                           new ModelNameColumn(true),
                           new SerialNumberColumn(true),
                           new AgnColumn(false),
                           new GuidColumn(true),
                           new HALColumn(true),
                           new OperationTimeColumn(ElementProperties.CONTAINER_ASSIGNED_SINCE_TIME, true),
                           new BuildVersionColumn(false),
                           new OsLicenseColumn(false),
                           new ClientStatusColumn(false),
                           new OperationProgressColumn(false),
                           new LastDownloadTimeColumn(false),
                           new CvdColumn(false),
                           new ConnectedColumn(false),
                           new ConnectedTimeColumn(false),
                           new UploadTotalByteCountColumn(false),
                           new UploadTotalByteDoneColumn(false),
                           new DownloadTotalByteCountColumn(false),
                           new DownloadTotalByteDoneColumn(false),
                           new UploadTotalFileCountColumn(false),
                           new UploadTotalFileDoneColumn(false),
                           new DownloadTotalFileCountColumn(false),
                           new DownloadTotalFileDoneColumn(false),
                           new LaptopColumn(false),
                           new ProxyColumn(false),
                           new BRColumn(false),
                           new ServerColumn(false),
                           new ExternalStateColumn(false),
                           new RateColumn(false),
                           new IpAddressV4Column(false)
                       };
        }

        /// <summary>
        /// Lets a subclass supply its own column set instead of the default list.
        /// </summary>
        protected AssignedListView(IList<ColumnInfo> defaultColumns)
            : base(defaultColumns)
        {
        }

        /// <summary>
        /// The default constructor uses the full assigned-device column list from
        /// CreateDefaultColumns.
        /// </summary>
        public AssignedListView()
            : base(CreateDefaultColumns())
        {
        }

        /// <summary>
        /// Set-up runs in a fixed order: sort column, then base initialization, then presenter
        /// creation, then menu building. The menu has to be built after Init, because the actions
        /// exist only for permissions checked here against the view's server.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            // set the default sort column
            this.DefaultSortBy = new IdColumn().SortProperty;
            // DefaultSortBy is assigned before this call, so anything the base initialization does
            // already sees the Id column as the sort key.
            base.OnInitialize();

            // The presenter comes from the virtual Init, so a subclass can supply a different
            // presenter and paging model while reusing the menu building below.
            AssignedListPresenter presenter = Init();
            
            // set the permissions
            bool suspendUserAvail = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.SuspendDevice);
            bool resumeUserAvail = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ResumeDevice);
            bool syncUserAvail = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ForceUploadDevice);
            bool restartDeviceUserAvail = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.RestartDevice);
            // Go to CVD is offered if the user holds either of the two view permissions.
            // UpdateActionEnabling later enables it only when the permission matching the selected
            // device is held.
            bool gotoDeviceUserAvail = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewCvds) ||
                                       UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewReferenceCvds);

            // add items to the context menu.
            if (suspendUserAvail)
            {
                // Only suspend, resume, restart and go-to-CVD are context-menu items alone; sync
                // is added both to the context menu and to the toolbar.
                this.suspendAction = AddListViewItemContextMenuAction(
                    ManagementStrings.SuspendNetworkOperations(),
                    OnSuspendAction);
            }
            if (resumeUserAvail)
            {
                this.resumeAction = AddListViewItemContextMenuAction(
                    ManagementStrings.ResumeNetworkOperations(),
                    OnResumeAction);
            }
            if (syncUserAvail)
            {
                this.wakeupAction = AddListViewItemContextMenuAndToolbarAction(
                    ManagementStrings.SyncDevice(),
                    OnWakeupAction,
                    ToolbarIcon.Sync);
            }
            // Sync starts disabled because nothing is selected yet. UpdateActionEnabling turns it
            // on once at least one device is selected.
            if (this.wakeupAction != null)
            {
                this.wakeupAction.Enabled = false;
            }
            // AddSysReportAction adds its own action and reports whether it did, so the separator
            // decision below counts it too.
            bool isAddSysReport = AddSysReportAction();

            bool isBranchReflectorPermission =
                UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ProxyDevice);
            bool isShowPotentialBrs =
                UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewDevices);
            // The branch-reflector group is built if the user can either change proxy state or
            // view devices. Each action inside it depends on its own permission.
            bool isBranchReflectorActionAvaliable = isBranchReflectorPermission || isShowPotentialBrs;
            // A separator follows the first block only if at least one of those actions was added,
            // so an empty block leaves no stray separator.
            if (suspendUserAvail || resumeUserAvail || syncUserAvail || isBranchReflectorActionAvaliable || isAddSysReport)
            {
                this.AddSelectionActionSeparator();
            }

            // Restart gets its own separator and, like sync, starts disabled until a device is
            // selected.
            if (restartDeviceUserAvail)
            {
                this.restartAction = AddListViewItemContextMenuAction(
                    ManagementStrings.RestartDevice(),
                    OnRestartAction);
                this.restartAction.Enabled = false;
                AddSelectionActionSeparator();
            }

            if (isBranchReflectorActionAvaliable)
            {
                // Actions added with brGroup as the first argument go into this group rather than
                // the top level of the menu.
                IClientActionGroup brGroup = this.AddSelectionActionGroup(ManagementStrings.BranchReflector());

                if (isShowPotentialBrs)
                {
                    this.showPotentialBrsAction = AddListViewItemContextMenuAction(brGroup,
                        ManagementStrings.ShowPotentialBrs(),
                        OnShowPotentialBrsAction);
                }

                if (isBranchReflectorPermission)
                {
                    // The separator inside the group appears only when both the show-potential
                    // item and the proxy items are present, so it always sits between two
                    // populated parts.
                    if (isShowPotentialBrs)
                        brGroup.AddSeperator();

                    // AddProxyActions is virtual; the default adds an enable and a disable item
                    // and stores them in the fields that UpdateActionEnabling checks.
                    AddProxyActions(brGroup);

                    // A trailing separator is added only when proxy actions were added; a group
                    // holding only the show-potential item gets none.
                    this.AddSelectionActionSeparator();
                }
            }

            if (gotoDeviceUserAvail)
            {
                this.goToCvdAction = this.AddListViewItemContextMenuAction(ManagementStrings.GoToCvd(), this.OnGoToCVDAction);
            }

            // Adding the properties action last places it after every other item added in this
            // method.
            InitializePropertiesAction();

            return presenter;
        }

        /// <summary>
        /// Overriding this lets a subclass change which proxy items appear in the group. Fields it
        /// leaves null are then skipped by UpdateActionEnabling.
        /// </summary>
        protected virtual void AddProxyActions(IClientActionGroup proxyGroup)
        {
            this.enableProxyAction = AddListViewItemContextMenuAction(proxyGroup,
                    ManagementStrings.EnableProxy(),
                    OnEnableProxyAction);

            this.disableProxyAction = AddListViewItemContextMenuAction(proxyGroup,
                ManagementStrings.DisableProxy(),
                OnDisableAction);
        }

        /// <summary>
        /// Builds the paging model over the server's assigned-containers query, with separate
        /// identity and content comparers, an id extractor and a reflection-based copier. It then
        /// hands that model, the management API and a new timer to the presenter.
        /// </summary>
        protected virtual AssignedListPresenter Init()
        {

            // The content comparer is given this view, so the way it compares rows can depend on
            // view state.
            PagingModel<ContainerInfo, ContainerId> tableContent = new PagingModel<ContainerInfo, ContainerId>
                (SnapIn.ManagementApi(this.ViewEnvironment.ServerIP).CreateContainersQuery(ContainerType.Assigned),
                this.PageProperties,
                new ContainerInfoIdentityComparer(),
                new ContainerInfoContentComparer(this),
                new ContainerIdentityExtractor(),
                new ReflectionObjectCopier<ContainerInfo>());

            // A fresh Timer is created for each presenter, so timers are not shared between views.
            return new AssignedListPresenter(this, tableContent, this.ViewEnvironment.Snapin.ManagementApi(this.ServerIP), new Timer());
        }

        #region Event Handlers

        /// <summary>
        /// Each event is raised by its matching On... handler with the current selection; with no
        /// subscribers a click does nothing.
        /// </summary>
        public event System.Action<IList<ContainerInfo>> SuspendAction;

        public event System.Action<IList<ContainerInfo>> ResumeAction;

        public event System.Action<IList<ContainerInfo>> WakeupAction;

        public event System.Action<IList<ContainerInfo>> RestartAction;

        public event System.Action<IList<ContainerInfo>> ShowPotentialBrsAction;

        /// <summary>
        /// One event serves both proxy items: true comes from the enable item, false from the
        /// disable item.
        /// </summary>
        public event System.Action<IList<ContainerInfo>, bool> ProxyAction;

        /// <summary>
        /// Unlike the other events, this one carries a single device, the first selected.
        /// </summary>
        public event System.Action<ContainerInfo> GoToProxyAction;

        /// <summary>
        /// The handlers below all follow one pattern: read the selection at click time and raise
        /// the matching event only if someone has subscribed.
        /// </summary>
        protected void OnShowPotentialBrsAction()
        {
            if (this.ShowPotentialBrsAction != null)
                this.ShowPotentialBrsAction(GetSelectedDomainObjects());
        }

        private void OnEnableProxyAction()
        {
            if (this.ProxyAction != null)
                this.ProxyAction(GetSelectedDomainObjects(), true);
        }

        protected void OnDisableAction()
        {
            if (this.ProxyAction != null)
                this.ProxyAction(GetSelectedDomainObjects(), false);
        }

        /// <summary>
        /// Only the first selected object is passed. Calling this with an empty selection would
        /// index past the end of the list.
        /// </summary>
        protected void OnGoToProxyAction()
        {
            if (this.GoToProxyAction != null)
                this.GoToProxyAction(GetSelectedDomainObjects()[0]);
        }

        private void OnSuspendAction()
        {
            if (this.SuspendAction != null)
                this.SuspendAction(GetSelectedDomainObjects());
        }

        private void OnResumeAction()
        {
            if (this.ResumeAction != null)
                this.ResumeAction(GetSelectedDomainObjects());
        }

        private void OnWakeupAction()
        {
            if (this.WakeupAction != null)
                this.WakeupAction(GetSelectedDomainObjects());
        }

        private void OnRestartAction()
        {
            if (this.RestartAction != null)
                this.RestartAction(GetSelectedDomainObjects());
        }

        #endregion

        #region Inner Stuff
        protected override void OnSelectionChanged()
        {
            // Actions are re-enabled before the base selection handling runs, so any base logic
            // triggered here already sees the updated action states.
            UpdateActionEnabling();
            base.OnSelectionChanged();
        }

        /// <summary>
        /// Reads the selection once and sets each existing action's Enabled flag from it. Actions
        /// the user has no permission for are null and skipped.
        /// </summary>
        private void UpdateActionEnabling()
        {
            IList<ContainerInfo> selectedDevices = this.GetSelectedDomainObjects();

            // Sync and restart need only a non-empty selection. For sync this is just a first
            // pass: when the first device is not null, WakeupEnabled below overwrites it from the
            // state check.
            if (this.wakeupAction != null)
            {
                this.wakeupAction.Enabled = selectedDevices.Count > 0;
            }
            if (this.restartAction != null)
            {
                this.restartAction.Enabled = selectedDevices.Count > 0;
            }
            // With an empty selection only sync and restart are updated to disabled; suspend,
            // resume, proxy, go-to and show-potential keep whatever state they had before.
            if (selectedDevices.Count > 0)
            {
                ContainerInfo firstDomainObject = selectedDevices[0];
                // A null first entry skips the state and proxy checks, leaving those actions as
                // they were, but the go-to and show-potential checks below still run.
                if (firstDomainObject != null)
                {
                    int firstDomainObjectState = firstDomainObject.State;
                    bool firstDomainObjectProxyState = firstDomainObject.Proxy;

                    bool sameDevicesState = AllSameState(selectedDevices, firstDomainObjectState);
                    bool sameProxyState = AllSameProxy(selectedDevices, firstDomainObjectProxyState);
                    bool allNonWinPe = NoneAreWinPe(selectedDevices);

                    // Suspend and sync are disabled when every selected device shares one nonzero
                    // state. For example, states {1,1} give isPaused true, so both are disabled,
                    // while states {0,1} give sameDevicesState false, so both stay enabled.
                    bool isPaused = sameDevicesState && firstDomainObjectState != 0;
                    this.SuspendEnabled = !isPaused;
                    this.WakeupEnabled = !isPaused;
                    // Resume is enabled for a mixed selection or when all share state 2. For
                    // example, {2,2} enables it, {1,1} disables it and {0,2} enables it.
                    this.ResumeEnabled = !sameDevicesState || firstDomainObjectState == 2;

                    if (this.enableProxyAction != null)
                    {
                        // Both proxy items need every device to be non-WinPE and to share one
                        // proxy flag. Enable is offered when that shared flag is false and disable
                        // when it is true, so at most one is enabled; a mixed selection enables
                        // neither.
                        this.enableProxyAction.Enabled = allNonWinPe && sameProxyState && !firstDomainObjectProxyState;
                    }

                    if (this.disableProxyAction != null)
                    {
                        this.disableProxyAction.Enabled = allNonWinPe && sameProxyState &&
                                                          firstDomainObjectProxyState;
                    }
                }

                // Go to CVD and show-potential are enabled only for a single selected device; any
                // larger selection disables them.
                if (this.goToCvdAction != null)
                {
                    bool gotoEnabled = false;
                    if (selectedDevices.Count == 1)
                    {
                        // The permission to check depends on the device: PvdRef devices need
                        // ViewReferenceCvds, others need ViewCvds. The menu item exists if either permission
                        // is held, but it is enabled only when the one matching this device is
                        // held.
                        UserActions perm = (selectedDevices[0].PvdRef) ? 
                            UserActions.ViewReferenceCvds : UserActions.ViewCvds;

                        gotoEnabled = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, perm);
                    }
                    this.GotoEnabled = gotoEnabled;
                }

                if (this.showPotentialBrsAction != null)
                {
                    bool showBrsEnabled = false;

                    if (selectedDevices.Count == 1)
                    {
                        // For a single device this is true when it is not a proxy, or when it is a
                        // proxy with ProxyPause set; a proxy without ProxyPause disables the item.
                        showBrsEnabled = !selectedDevices[0].Proxy ||
                                         (selectedDevices[0].Proxy &&
                                          selectedDevices[0].ProxyPause);
                    }

                    this.ShowPotentialBrsEnabled = showBrsEnabled;
                }
            }
        }

        /// <summary>
        /// All returns true for an empty sequence, but UpdateActionEnabling calls these helpers
        /// only when at least one device is selected.
        /// </summary>
        private static bool AllSameState(IEnumerable<ContainerInfo> selectedDevices, int state)
        {
            return selectedDevices.All(containerInfo => containerInfo.State == state);
        }

        private static bool AllSameProxy(IEnumerable<ContainerInfo> selectedDevices, bool proxy)
        {
            return selectedDevices.All(containerInfo => containerInfo.Proxy == proxy);
        }

        private static bool NoneAreWinPe(IEnumerable<ContainerInfo> selectedDevices)
        {
            // OsVersion is narrowed to short before the enum cast. Unchecked keeps only the low 16
            // bits without an overflow exception even in a checked context; for example, 0x10005
            // becomes 5.
            return selectedDevices.All(
                containerInfo => !OsVersionUtils.IsWinPe(unchecked((OSVersion)(short)(containerInfo.OsVersion))));
        }

        /// <summary>
        /// Unlike the other enabling setters this one has no null check; its only caller sets it
        /// inside a goToCvdAction null check.
        /// </summary>
        private bool GotoEnabled
        {
            set { this.goToCvdAction.Enabled = value; }
        }

        /// <summary>
        /// These write-only setters forward to an action's Enabled flag and ignore the write when
        /// the action was never created.
        /// </summary>
        private bool ResumeEnabled
        {
            set
            {
                if (this.resumeAction != null)
                {
                    this.resumeAction.Enabled = value;
                }
            }
        }

        private bool WakeupEnabled
        {
            set
            {
                if (this.wakeupAction != null)
                {
                    this.wakeupAction.Enabled = value;
                }
            }
        }

        private bool SuspendEnabled
        {
            set
            {
                if (this.suspendAction != null)
                {
                    this.suspendAction.Enabled = value;
                }
            }
        }

        private bool ShowPotentialBrsEnabled
        {
            set
            {
                if (this.showPotentialBrsAction != null)
                {
                    this.showPotentialBrsAction.Enabled = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// Each nested column below pairs an ElementProperties key with a width or a base default.
        /// Its Clone copies Visible, DisplayName and Size, so a column the user has resized or
        /// renamed keeps those settings in the copy.
        /// </summary>
        [Serializable]
        public class ClientStatusColumn : GenericColumnInfo<ContainerInfo>
        {
            public ClientStatusColumn(bool visible)
                : base(ElementProperties.CONTAINER_CLIENT_STATUS, 120, visible)
            {
            }

            /// <summary>
            /// Both the status State cast to DesktopState and the VerifyingDownload flag are
            /// passed, so the shown text can change while a download is being verified even when
            /// the state is the same.
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return DesktopStateString.GetDesktopStateString((DesktopState)containerInfo.Status.State, containerInfo.Status.VerifyingDownload);
            }

            public override ColumnInfo Clone()
            {
                return new ClientStatusColumn(this.Visible) { DisplayName = this.DisplayName, Size = this.Size };
            }
        }

        [Serializable]
        public class CvdColumn : GenericColumnInfo<ContainerInfo>
        {
            public CvdColumn(bool visible)
                : base(ElementProperties.CONTAINER_CVD, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo item)
            {
                // A device with no PvdId shows an empty cell rather than a null value.
                return item.PvdId != null ? item.PvdId.ToString() : "";
            }

            public override ColumnInfo Clone()
            {
                return new CvdColumn(this.Visible) { DisplayName = this.DisplayName, Size = this.Size };
            }
        }

        [Serializable]
        public class OperationProgressColumn : GenericColumnInfo<ContainerInfo>
        {
            public OperationProgressColumn(bool visible)
                : base(ElementProperties.CONTAINER_OPERATION_PROGRESS, 120, visible)
            {
            }

            public override ColumnType ColumnType
            {
                // A ProgressBar column draws its cell from CalculatePresentedIcon; here that is the
                // raw progress value.
                get { return ColumnType.ProgressBar; }
            }

            /// <summary>
            /// Returns the raw OperationProgress value unchanged. The cell is drawn from this
            /// value, while the text below adds the percent sign.
            /// </summary>
            public override object CalculatePresentedIcon(object item)
            {
                ContainerInfo info = (ContainerInfo)item;
                return info.OperationProgress;
            }

            /// <summary>
            /// For example, an OperationProgress of 45 is shown as "45%".
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo item)
            {
                return item.OperationProgress + "%";
            }

            public override ColumnInfo Clone()
            {
                return new OperationProgressColumn(this.Visible) { DisplayName = this.DisplayName, Size = this.Size };
            }
        }

        [Serializable]
        public class DownloadTotalByteCountColumn : ByteCountColumn<ContainerInfo>
        {
            public DownloadTotalByteCountColumn(bool visible)
                : base(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_BYTE_COUNT, visible)
            {
            }

            /// <summary>
            /// The byte columns hand the raw byte value to the ByteCountColumn base's
            /// CalculateValue, which produces the shown text.
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo item)
            {
                return base.CalculateValue(item.DownloadTotalByteCount);
            }

            public override ColumnInfo Clone()
            {
                return new DownloadTotalByteCountColumn(this.Visible) { DisplayName = this.DisplayName, Size = this.Size };
            }
        }

        [Serializable]
        public class DownloadTotalByteDoneColumn : ByteCountColumn<ContainerInfo>
        {
            public DownloadTotalByteDoneColumn(bool visible)
                : base(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_BYTE_DONE, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo item)
            {
                return base.CalculateValue(item.DownloadTotalByteDone);
            }

            public override ColumnInfo Clone()
            {
                return new DownloadTotalByteDoneColumn(this.Visible) { DisplayName = this.DisplayName, Size = this.Size };
            }
        }

        [Serializable]
        public class DownloadTotalFileCountColumn : GenericColumnInfo<ContainerInfo>
        {
            public DownloadTotalFileCountColumn(bool visible)
                : base(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_FILE_COUNT, 65, visible)
            {
            }

            /// <summary>
            /// The file-count columns show the plain count with ToString and no unit; their width
            /// is 65.
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo item)
            {
                return item.DownloadTotalCount.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new DownloadTotalFileCountColumn(this.Visible) { DisplayName = this.DisplayName, Size = this.Size };
            }
        }

        [Serializable]
        public class DownloadTotalFileDoneColumn : GenericColumnInfo<ContainerInfo>
        {
            public DownloadTotalFileDoneColumn(bool visible)
                : base(ElementProperties.CONTAINER_DOWNLOAD_TOTAL_FILE_DONE, 65, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo item)
            {
                return item.DownloadTotalDone.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new DownloadTotalFileDoneColumn(this.Visible) { DisplayName = this.DisplayName, Size = this.Size };
            }
        }

        [Serializable]
        public class LastDownloadTimeColumn : GenericColumnInfo<ContainerInfo>
        {
            public LastDownloadTimeColumn(bool visible)
                : base(ElementProperties.CONTAINER_DOWNLOAD_TIME, 120, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo item)
            {
                // DateTime.MinValue is treated as having no download time and shows an empty cell.
                // Any other value is converted to local time and formatted with the default
                // ToString.
                if (item.LastDownloadTime.Equals(DateTime.MinValue))
                    return String.Empty;
                return item.LastDownloadTime.ToLocalTime().ToString();
            }

            public override ColumnInfo Clone()
            {
                return new LastDownloadTimeColumn(this.Visible) { DisplayName = this.DisplayName, Size = this.Size };
            }
        }

        [Serializable]
        public class UploadTotalByteCountColumn : ByteCountColumn<ContainerInfo>
        {
            public UploadTotalByteCountColumn(bool visible)
                : base(ElementProperties.CONTAINER_UPLOAD_TOTAL_BYTE_COUNT, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo item)
            {
                return base.CalculateValue(item.UploadTotalByteCount);
            }

            public override ColumnInfo Clone()
            {
                return new UploadTotalByteCountColumn(this.Visible) { DisplayName = this.DisplayName, Size = this.Size };
            }
        }

        [Serializable]
        public class UploadTotalByteDoneColumn : ByteCountColumn<ContainerInfo>
        {
            public UploadTotalByteDoneColumn(bool visible)
                : base(ElementProperties.CONTAINER_UPLOAD_TOTAL_BYTE_DONE, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo item)
            {
                return base.CalculateValue(item.UploadTotalByteDone);
            }

            public override ColumnInfo Clone()
            {
                return new UploadTotalByteDoneColumn(this.Visible) { DisplayName = this.DisplayName, Size = this.Size };
            }
        }

        [Serializable]
        public class UploadTotalFileCountColumn : GenericColumnInfo<ContainerInfo>
        {
            public UploadTotalFileCountColumn(bool visible)
                : base(ElementProperties.CONTAINER_UPLOAD_TOTAL_FILE_COUNT, 65, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo item)
            {
                return item.UploadTotalCount.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new UploadTotalFileCountColumn(this.Visible) { DisplayName = this.DisplayName, Size = this.Size };
            }
        }

        [Serializable]
        public class UploadTotalFileDoneColumn : GenericColumnInfo<ContainerInfo>
        {
            public UploadTotalFileDoneColumn(bool visible)
                : base(ElementProperties.CONTAINER_UPLOAD_TOTAL_FILE_DONE, 65, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo item)
            {
                return item.UploadTotalDone.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new UploadTotalFileDoneColumn(this.Visible) { DisplayName = this.DisplayName, Size = this.Size };
            }
        }

        /// <summary>
        /// Shows NetRate as a rate string from ByteUtil and is the only column here that switches
        /// off filtering.
        /// </summary>
        [Serializable]
        public class RateColumn : GenericColumnInfo<ContainerInfo>
        {
            public RateColumn(bool visible) :
                base(ElementProperties.CONTAINER_NET_RATE, 65, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo item)
            {
                return ByteUtil.GetDisplayRateString(item.NetRate);
            }

            public override ColumnInfo Clone()
            {
                return new RateColumn(this.Visible) { DisplayName = this.DisplayName, Size = this.Size };
            }

            /// <summary>
            /// Returning false takes this column out of filtering, even though its cells still show
            /// formatted rate text.
            /// </summary>
            public override bool Filterable
            {
                get { return false; }
            }
        }
    }
}

/*
 * Shows a list of assigned containers whose proxy state is not Disabled, with branch reflector
 * columns and a group of proxy commands in the item context menu. Init builds a paging model over
 * the server's assigned-containers query and wraps it in an AssignedProxyListPresenter. Menu
 * clicks become public events that carry the current selection. OnSelectionChanged turns the
 * commands on or off to match that selection. The nested column classes each turn one
 * ContainerInfo property into display text.
 */
namespace Ralsalia.Management.ClientLogic.Views
{
    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Windows;
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using Ralsalia.Common;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.ClientLogic.Presentation;

    public class AssignedProxyListView : AssignedListView, IAssignedProxyListView, IAssignedListView, IDeviceListView, ISimpleDeviceListView, global::Management.ClientCommon.Views.ITreeNodeListView<ContainerInfo>, global::Management.ClientCommon.Views.IListView<ContainerInfo>, global::Management.ClientCommon.Views.ITreeNodeView, global::Management.ClientCommon.Views.IManagementView
    {
        /// <summary>
        /// These action handles stay null when the user lacks the ProxyDevice permission, because
        /// AddProxyActions then never creates them; OnSelectionChanged checks each one for null
        /// before touching it.
        /// </summary>
        private IClientAction pauseProxy;
        private IClientAction resumeProxy;
        private IClientAction rebuildLocalCacheAction;
        private IClientAction configureAction;
        private IClientAction viewPeersAction;

        /// <summary>
        /// The base view is seeded with the full default column set built by CreateDefaultColumns.
        /// </summary>
        public AssignedProxyListView() : base(CreateDefaultColumns())
        {
        }

        protected override AssignedListPresenter Init()
        {
            // FilterExpressions.And is given one condition, so only rows whose CONTAINER_PROXY
            // property differs from ProxyState.Disabled are requested; that condition is stored in
            // the page properties before the model below reads them.
            base.PageProperties.ApplicationFilter = FilterExpressions.And(new FilterDescription(ElementProperties.CONTAINER_PROXY, QueryFilterOperator.Neq, ProxyState.Disabled));
            // Rows are matched by container identity, compared for content changes through a
            // comparer that holds this view, and copied by reflection; the query covers only
            // ContainerType.Assigned containers on the view's server.
            PagingModel<ContainerInfo, ContainerId> model = new PagingModel<ContainerInfo, ContainerId>(SnapIn.ManagementApi(base.ViewEnvironment.ServerIP).CreateContainersQuery(ContainerType.Assigned), base.PageProperties, new ContainerInfoIdentityComparer(), new ContainerInfoContentComparer(this), new ContainerIdentityExtractor(), new ReflectionObjectCopier<ContainerInfo>());
            // The presenter receives this view, the paging model, the management API for the same
            // server and a fresh Timer.
            return new AssignedProxyListPresenter(this, model, base.ViewEnvironment.Snapin.ManagementApi(this.ServerIP), new Timer());
        }

        /// <summary>
        /// The five branch reflector columns defined in this class follow straight after the proxy
        /// column; the boolean passed to each shared column is forwarded to its constructor as
        /// written.
        /// </summary>
        private static IList<ColumnInfo> CreateDefaultColumns() => 
            new List<ColumnInfo> { new DeviceListView.IdColumn(), new DeviceListView.NameColumn(true), new DeviceListView.ProxyColumn(true), new BranchReflectorDownloadingClientsColumn(), new BranchReflectorWaitingClientsColumn(), new MaxConnectionsColumn(), new BranchReflectorCacheSizeColumn(), new BranchReflectorCacheLetterColumn(), new DeviceListView.UserNameColumn(true), new DeviceListView.VendorColumn(true), new DeviceListView.VersionColumn(true), new DeviceListView.ModelNameColumn(true), new DeviceListView.SerialNumberColumn(true), new DeviceListView.GuidColumn(true), new DeviceListView.AgnColumn(false), new DeviceListView.HALColumn(true), new DeviceListView.OperationTimeColumn(ElementProperties.CONTAINER_ASSIGNED_SINCE_TIME, true), new DeviceListView.BuildVersionColumn(false), new DeviceListView.OsColumn(false), new DeviceListView.OsLicenseColumn(false), new AssignedListView.ClientStatusColumn(false), new AssignedListView.OperationProgressColumn(false), new AssignedListView.LastDownloadTimeColumn(false), new AssignedListView.CvdColumn(false), new DeviceListView.ConnectedColumn(false), new DeviceListView.ConnectedTimeColumn(false), new AssignedListView.UploadTotalByteCountColumn(false), new AssignedListView.UploadTotalByteDoneColumn(false), new AssignedListView.DownloadTotalByteCountColumn(false), new AssignedListView.DownloadTotalByteDoneColumn(false), new AssignedListView.UploadTotalFileCountColumn(false), new AssignedListView.UploadTotalFileDoneColumn(false), new AssignedListView.DownloadTotalFileCountColumn(false), new AssignedListView.DownloadTotalFileDoneColumn(false), new DeviceListView.LaptopColumn(false), new DeviceListView.ServerColumn(false), new AssignedListView.RateColumn(false), new IpAddressV4Column(false) };

        protected override void AddProxyActions(IClientActionGroup proxyGroup) 
        {
            // Disable Proxy is added for every user and stored in the base class field, unlike the
            // actions below, which depend on the permission check.
            base.disableProxyAction = AddListViewItemContextMenuAction(proxyGroup, ManagementStrings.DisableProxy(), new Action(
                OnDisableAction
                )
            );
            // Without the ProxyDevice permission the group holds only Disable Proxy, and the
            // fields for the other actions remain null.
            if (UserActionPermissions.ActionPermission(base.ViewEnvironment.ServerIP, UserActions.ProxyDevice))
            {
                this.rebuildLocalCacheAction = AddListViewItemContextMenuAction(proxyGroup, ManagementStrings.RebuildLocalBranchReflectorCache(), 
                                                                                new Action(
                                                                                    this.OnRebuildLocalCacheAction)
                                                                                );
                proxyGroup.AddSeperator();

                // Reject Peers and Accept Peers both end in the same PauseProxyAction event and
                // differ only in the flag they pass: true here, false for resume.
                this.pauseProxy = AddListViewItemContextMenuAction(proxyGroup, 
                                                                    ManagementStrings.RejectPeers(), 
                                                                    delegate {
                                                                        this.OnPauseProxyAction();
                                                                    });
                
                this.resumeProxy = AddListViewItemContextMenuAction(proxyGroup, 
                                                                    ManagementStrings.AcceptPeers(),
                                                                    new Action(this.OnResumeProxyAction)
                                                                    );
                proxyGroup.AddSeperator();

                this.viewPeersAction = AddListViewItemContextMenuAction(proxyGroup, 
                                                                        ManagementStrings.ViewProxyConnectedPeers(),
                                                                        new Action(
                                                                            this.OnViewPeersAction)
                                                                        );
                // The trailing "..." is added to the label here and is not part of the localized
                // string.
                this.configureAction = AddListViewItemContextMenuAction(proxyGroup, 
                                                                        ManagementStrings.Configure() + "...",
                                                                        new Action(
                                                                            this.OnConfigureAction)
                                                                        );
            }
        }

        /// <summary>
        /// The boolean is true for Reject Peers and false for Accept Peers; there is no separate
        /// resume event.
        /// </summary>
        public event Action<IList<ContainerInfo>, bool> PauseProxyAction;
        public event Action<IList<ContainerInfo>> RebuildLocalCacheAction;
        public event Action<ContainerInfo> ConfigureAction;

        public event Action<ContainerInfo> ViewPeersAction;

        /// <summary>
        /// Passes the container, subnet list and drive list straight to the client form factory
        /// without checking them.
        /// </summary>
        public IBrConfigWindow CreateBrConfigWindow(ContainerInfo containerInfo, string[] subnetList, List<DriveInformation> drives) => 
            ClientEnvironment.FormFactory.CreateBrConfigWindow(containerInfo, subnetList, drives);

        /// <summary>
        /// Only the first selected item is sent; OnSelectionChanged enables this action only when
        /// exactly one row is selected.
        /// </summary>
        private void OnConfigureAction()
        {
            // With no subscribers the click does nothing.
            if (this.ConfigureAction != null)
            {
                this.ConfigureAction(base.GetSelectedDomainObjects()[0]);
            }
        }

        private void OnPauseProxyAction()
        {
            if (this.PauseProxyAction != null)
            {
                this.PauseProxyAction(base.GetSelectedDomainObjects(), true);
            }
        }

        private void OnRebuildLocalCacheAction()
        {
            if (this.RebuildLocalCacheAction != null)
            {
                this.RebuildLocalCacheAction(base.GetSelectedDomainObjects());
            }
        }

        /// <summary>
        /// Resume raises the pause event with false, so a subscriber tells the two cases apart by
        /// the flag alone.
        /// </summary>
        private void OnResumeProxyAction()
        {
            if (this.PauseProxyAction != null)
            {
                this.PauseProxyAction(base.GetSelectedDomainObjects(), false);
            }
        }

        /// <summary>
        /// Sends the first selected item, just like OnConfigureAction; it is enabled under the same
        /// single-selection rule.
        /// </summary>
        private void OnViewPeersAction()
        {
            if (this.ViewPeersAction != null)
            {
                this.ViewPeersAction(base.GetSelectedDomainObjects()[0]);
            }
        }

        protected override void OnSelectionChanged()
        {
            // The base handling runs first, and then the selection is read again to set the proxy
            // actions.
            base.OnSelectionChanged();
            IList<ContainerInfo> list = base.GetSelectedDomainObjects();
            if (this.pauseProxy != null)
            {
                this.pauseProxy.Enabled = IsProxyPauseEnable(list);
            }
            if (this.resumeProxy != null)
            {
                this.resumeProxy.Enabled = IsProxyResumeEnable(list);
            }
            // Configure and View Peers work on one container, so they are enabled only when
            // exactly one row is selected.
            bool flag = list.Count == 1;
            if (this.configureAction != null)
            {
                this.configureAction.Enabled = flag;
            }
            if (this.viewPeersAction != null)
            {
                this.viewPeersAction.Enabled = flag;
            }
        }

        /// <summary>
        /// Returns true only if every selected container is a proxy that is not paused. With an
        /// empty selection the loop never runs, so it returns true. For example, two proxies with
        /// one paused gives false here and false in IsProxyResumeEnable, so neither action is
        /// enabled.
        /// </summary>
        private static bool IsProxyPauseEnable(IEnumerable<ContainerInfo> containers)
        {
            foreach (ContainerInfo info in containers)
            {
                if (!info.Proxy || info.ProxyPause)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Mirrors IsProxyPauseEnable: each container must be a proxy that is already paused. A
        /// single non-proxy row disables the action.
        /// </summary>
        private static bool IsProxyResumeEnable(IEnumerable<ContainerInfo> containers)
        {
            foreach (ContainerInfo info in containers)
            {
                if (!info.Proxy || !info.ProxyPause)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shows the drive that holds the branch reflector cache.
        /// </summary>
        [Serializable]
        public class BranchReflectorCacheLetterColumn : GenericColumnInfo<ContainerInfo>
        {
            public BranchReflectorCacheLetterColumn() : base(ElementProperties.CONTAINER_BRANCH_REFLECTOR_CACHE_LETTER, 120, true)
            {
            }

            /// <summary>
            /// A null drive is shown as "C:"; otherwise the letter is upper-cased and a colon
            /// added, so "d" becomes "D:".
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo item) => 
                ((item.BranchReflectorCacheDrive != null) ? string.Format("{0}:", item.BranchReflectorCacheDrive.ToUpperInvariant()) : "C:");

            /// <summary>
            /// The clone copies only DisplayName, Size and Visible; the property key and base
            /// settings come back from the parameterless constructor.
            /// </summary>
            public override ColumnInfo Clone() => 
                new AssignedProxyListView.BranchReflectorCacheLetterColumn { 
                    DisplayName = base.DisplayName,
                    Size = base.Size,
                    Visible = base.Visible
                };
        }

        [Serializable]
        public class BranchReflectorCacheSizeColumn : GenericColumnInfo<ContainerInfo>
        {
            public BranchReflectorCacheSizeColumn() : base(ElementProperties.CONTAINER_BRANCH_REFLECTOR_CACHE_SIZE, 120, true)
            {
            }

            /// <summary>
            /// The cache size is shown as the raw number from ToString, with no unit or scaling.
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo item) => 
                item.BranchReflectorCacheSize.ToString();

            public override ColumnInfo Clone() => 
                new AssignedProxyListView.BranchReflectorCacheSizeColumn { 
                    DisplayName = base.DisplayName,
                    Size = base.Size,
                    Visible = base.Visible
                };
        }

        [Serializable]
        public class BranchReflectorDownloadingClientsColumn : GenericColumnInfo<ContainerInfo>
        {
            public BranchReflectorDownloadingClientsColumn() : base(ElementProperties.CONTAINER_BRANCH_REFLECTOR_DOWNLOADING_CLIENTS, 120, true)
            {
            }

            /// <summary>
            /// The downloading-clients column shows the container's ActuallyConnected value.
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo item) => 
                item.ActuallyConnected.ToString();

            public override ColumnInfo Clone() => 
                new AssignedProxyListView.BranchReflectorDownloadingClientsColumn { 
                    DisplayName = base.DisplayName,
                    Size = base.Size,
                    Visible = base.Visible
                };
        }

        [Serializable]
        public class BranchReflectorWaitingClientsColumn : GenericColumnInfo<ContainerInfo>
        {
            public BranchReflectorWaitingClientsColumn() : base(ElementProperties.CONTAINER_BRANCH_REFLECTOR_WAITING_CLIENTS, 120, true)
            {
            }

            /// <summary>
            /// Shows WaitingClients as a plain number.
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo item) => 
                item.WaitingClients.ToString();

            public override ColumnInfo Clone() => 
                new AssignedProxyListView.BranchReflectorWaitingClientsColumn { 
                    DisplayName = base.DisplayName,
                    Size = base.Size,
                    Visible = base.Visible
                };
        }

        [Serializable]
        public class MaxConnectionsColumn : GenericColumnInfo<ContainerInfo>
        {
            public MaxConnectionsColumn() : base(ElementProperties.CONTAINER_MAX_CONNECTIONS, 120, true)
            {
            }

            /// <summary>
            /// Shows MaxConnections as a plain number; the clone below follows the same
            /// three-property pattern as the other columns.
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo item) => 
                item.MaxConnections.ToString();

            public override ColumnInfo Clone() => 
                new AssignedProxyListView.MaxConnectionsColumn { 
                    DisplayName = base.DisplayName,
                    Size = base.Size,
                    Visible = base.Visible
                };
        }
    }
}

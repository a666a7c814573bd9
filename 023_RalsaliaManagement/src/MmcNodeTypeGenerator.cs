/*
 * Supplies the MMC-specific types and objects behind the management tree. Each Type property
 * returns a System.Type: mostly a closed ListViewAdapter that pairs a view class with its item
 * class, an MmcViewAdapter for views with no item type, or a container class. None of these
 * properties builds anything; only the CreateManagementTreeNode overloads create objects, as
 * MmcManagementTreeNodeAdapter instances. The icon methods turn icon names and ServerStatus values
 * into image indexes through ManagementSnapIn.iconsIndex, the one table that tree nodes and server
 * icons both read.
 */
using Management.ClientCommon.Views;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.ControlContainers;
using Ralsalia.Management.Adapters;
using Ralsalia.Management.Common;
using Ralsalia.Common.SerializedObjects;
using System;

namespace Ralsalia.Management
{
    public class MmcNodeTypeGenerator : ITreeNodeFactory
    {
        /// <summary>
        /// Every property returns a fixed typeof result and keeps no state; in ListViewAdapter the
        /// first generic argument is the view class and the second the item type the list is typed
        /// over.
        /// </summary>
        public Type VolumeListNodeType
        {
            get { return typeof(ListViewAdapter<VolumeListView, VolumeWithCvdCount>); }
        }

        public Type ServerListNodeType
        {
            get { return typeof(ListViewAdapter<ServerListView, ServerNode>); }
        }

        public Type GatewayServerListNodeType
        {
            get { return typeof(ListViewAdapter<GatewayServerListView, GatewayServerNode>); }
        }

        /// <summary>
        /// CollectionCVDListView, DynamicCollectionCVDListView, RegularCVDListView,
        /// ArchiveCVDListView, ProblematicCvdListView and ReferenceCvdListView all pair with
        /// ManagementCvdInfo, so these six differ only in the view class.
        /// </summary>
        public Type CollectionCvdListViewNodeType
        {
            get { return typeof(ListViewAdapter<CollectionCVDListView, ManagementCvdInfo>); }
        }

        public Type DynamicCollectionCvdListViewNodeType
        {
            get { return typeof(ListViewAdapter<DynamicCollectionCVDListView, ManagementCvdInfo>); }
        }

        public Type RoleGroupsListViewNodeType
        {
            get { return typeof(ListViewAdapter<RoleGroupsListView, GroupInfo>); }
        }

        /// <summary>
        /// CommonTaskView, RoleListView, DashboardView and GettingStartedView go through
        /// MmcViewAdapter, which takes only the view class and no item type.
        /// </summary>
        public Type CommonTasksViewNodeType
        {
            get { return typeof(MmcViewAdapter<CommonTaskView>); }
        }

        public Type TasksListViewNodeType
        {
            get { return typeof(ListViewAdapter<TasksListView, TaskInfo>); }
        }

        public Type CvdListViewNodeType
        {
            get { return typeof(ListViewAdapter<RegularCVDListView, ManagementCvdInfo>); }
        }

        public Type ArchiveCvdListViewNodeType
        {
            get { return typeof(ListViewAdapter<ArchiveCVDListView, ManagementCvdInfo>); }
        }

        public Type CollectionListViewNodeType
        {
            get { return typeof(ListViewAdapter<CollectionListView, CollectionInfo>); }
        }

        public Type ProblematicCvdListViewNodeType
        {
            get { return typeof(ListViewAdapter<ProblematicCvdListView, ManagementCvdInfo>); }
        }

        /// <summary>
        /// Base layers and app layers share BaseImageInfo items; only the view class tells the two
        /// lists apart.
        /// </summary>
        public Type BaseLayerListViewNodeType
        {
            get { return typeof(ListViewAdapter<BaseLayerListView, BaseImageInfo>); }
        }

        public Type AppLayerListViewNodeType
        {
            get { return typeof(ListViewAdapter<AppLayerListView, BaseImageInfo>); }
        }

        public Type LayerAssignmentViewNodeType
        {
            get { return typeof(ListViewAdapter<BIAssignmentListView, AssignmentInfo>); }
        }

        public Type ProfileListViewNodeType
        {
            get { return typeof(ListViewAdapter<ProfileListView, ProfileInfo>); }
        }

        /// <summary>
        /// The all-drivers and drivers lists both use DriverInfo items.
        /// </summary>
        public Type AllDriversListViewNodeType
        {
            get { return typeof(ListViewAdapter<AllDriverListView, DriverInfo>); }
        }

        public Type DriversListViewNodeType
        {
            get { return typeof(ListViewAdapter<DriverListView, DriverInfo>); }
        }

        /// <summary>
        /// Despite its name, RoleListView is wrapped in MmcViewAdapter rather than ListViewAdapter,
        /// so it carries no item type.
        /// </summary>
        public Type RoleListViewNodeType
        {
            get { return typeof(MmcViewAdapter<RoleListView>); }
        }

        /// <summary>
        /// The assigned, proxy, pending and rejected lists all use ContainerInfo items.
        /// </summary>
        public Type AssignedListViewNodeType
        {
            get { return typeof(ListViewAdapter<AssignedListView, ContainerInfo>); }
        }

        public Type ProxyListViewNodeType
        {
            get { return typeof(ListViewAdapter<AssignedProxyListView, ContainerInfo>); }
        }

        public Type PendingListViewNodeType
        {
            get { return typeof(ListViewAdapter<PendingListView, ContainerInfo>); }
        }

        public Type RejectedListViewNodeType
        {
            get { return typeof(ListViewAdapter<RejectedListView, ContainerInfo>); }
        }

        public Type TransactionListViewNodeType
        {
            get { return typeof(ListViewAdapter<TransactionListView, TransactionInfo>); }
        }

        public Type SystemEventListViewNodeType
        {
            get { return typeof(ListViewAdapter<SystemEventListView, EventInfo>); }
        }

        public Type AuditEventListViewNodeType
        {
            get { return typeof(ListViewAdapter<AuditEventListView, AuditEventInfo>); }
        }

        public Type PolicyListViewNodeType
        {
            get { return typeof(ListViewAdapter<PolicyListView, PolicyInfo>); }
        }

        /// <summary>
        /// ReportInfo backs six report lists: server storage, the program-level and module-level BI
        /// update dry runs, device hardware, CVD integrity and layer integrity.
        /// </summary>
        public Type ServerStorageReportsListViewNodeType
        {
            get
            {
                return typeof(ListViewAdapter<ServerStorageReportsListView, ReportInfo>);

            }
        }

        public Type BIUpdateDryRunProgramLevelReportsListViewNodeType
        {
            get
            {
                return typeof(ListViewAdapter<BIUpdateDryRunProgramLevelReportsListView, ReportInfo>);

            }
        }

        public Type BIUpdateDryRunModuleLevelReportsListViewNodeType
        {
            get
            {
                return typeof(ListViewAdapter<BIUpdateDryRunModuleLevelReportsListView, ReportInfo>);

            }
        }

        public Type DeviceHardwareReportsListViewNodeType
        {
            get
            {
                return typeof(ListViewAdapter<DeviceHardwareReportListView, ReportInfo>);
            }
        }

        public Type CvdIntegrityReportsListViewNodeType
        {
            get
            {
                return typeof(ListViewAdapter<CvdIntegrityReportsListView, ReportInfo>);
            }
        }

        public Type LayerIntegrityReportsListViewNodeType
        {
            get
            {
                return typeof(ListViewAdapter<LayerIntegrityReportsListView, ReportInfo>);

            }
        }

        public Type ReferenceCvdListViewNodeType
        {
            get
            {
                return typeof(ListViewAdapter<ReferenceCvdListView, ManagementCvdInfo>);
            }
        }

        public Type BiRulesListViewNodeType
        {
            get
            {
                return typeof(ListViewAdapter<BiRulesListView, BIRulesDetailsInfo>);
            }
        }

        /// <summary>
        /// From here on the properties return non-generic container classes, except
        /// DashboardFormViewType and GettingStartedViewType, which return MmcViewAdapter types.
        /// </summary>
        public Type CommonTasksContainerType
        {
            get { return typeof(CommonTasksContainer); }
        }

        public Type DashboardFormViewType
        {
            get { return (typeof(MmcViewAdapter<DashboardView>)); }
        }

        public Type DashboardControlContainerType
        {
            get { return (typeof(DashboardContainer)); }
        }

        public Type ListContainerType
        {
            get { return typeof(ListContainer); }
        }

        public Type RolesViewContainerType
        {
            get { return (typeof(RolesViewContainer)); }
        }

        public Type GettingStartedViewType
        {
            get { return typeof(MmcViewAdapter<GettingStartedView>); }
        }

        public Type GettingStartedContainerType
        {
            get { return (typeof(BrowserContainer)); }
        }

        public Type LayerAssignmentControlContainerType
        {
            get { return typeof(BIDeploymentContainer); }
        }

        /// <summary>
        /// Builds the adapter from the hide flag and node type, then sets the display name and both
        /// image indexes in an object initializer.
        /// </summary>
        public IManagementTreeNode CreateManagementTreeNode(global::Management.ClientCommon.IManagementSnapin snapin, bool hideCollapseButton, string name, string iconName, string selectedIconName, Ralsalia.Management.Common.NodeType nodeType, String serverIp)
        {
            // Both icon names are resolved through ManagementSnapIn.iconsIndex, the same table the
            // icon methods below read.
            int icon = ManagementSnapIn.iconsIndex[iconName];
            int selectedIconIndex = ManagementSnapIn.iconsIndex[selectedIconName];
            return new MmcManagementTreeNodeAdapter(hideCollapseButton, nodeType)
                       {
                           DisplayName = name,
                           ImageIndex = icon,
                           SelectedImageIndex = selectedIconIndex,
                       };
        }

        /// <summary>
        /// This overload sets no display name or icons and always uses NodeType.Undefined, so the
        /// node gets only the hide flag from this call.
        /// </summary>
        public IManagementTreeNode CreateManagementTreeNode(global::Management.ClientCommon.IManagementSnapin snapin, bool hideExpandButton, string serverIp)
        {
            return new MmcManagementTreeNodeAdapter(hideExpandButton, NodeType.Undefined);
        }

        /// <summary>
        /// Starts from the active icon, so Up keeps it and only other states replace it.
        /// </summary>
        public int GetIconIndexForServerState(ServerStatus status)
        {
            int imageIconIndex = ManagementSnapIn.iconsIndex["server_active"];
            switch (status)
            {
                // Authorization errors and version mismatches both show the warning icon.
                case (ServerStatus.AuthorizationError):
                    imageIconIndex = ManagementSnapIn.iconsIndex["server_warning"];
                    break;
                case ServerStatus.NoMatchingVersion:
                    imageIconIndex = ManagementSnapIn.iconsIndex["server_warning"];
                    break;

                // Up leaves the active icon chosen above in place.
                case ServerStatus.Up:
                    break;

                // Case order in a C# switch does not affect matching, so CommunicationError still
                // reaches its own case even though default is written first. For example,
                // CommunicationError yields the "server" icon, while any status other than the
                // four named ones yields "server_disabled".
                default:
                    imageIconIndex = ManagementSnapIn.iconsIndex["server_disabled"];
                    break;

                case ServerStatus.CommunicationError:
                    imageIconIndex = ManagementSnapIn.iconsIndex["server"];
                    break;
            }

            return imageIconIndex;
        }

        /// <summary>
        /// A direct name lookup with no state-based choice, reading the same table as
        /// GetIconIndexForServerState.
        /// </summary>
        public int GetNodeIconIndex(string nodeName)
        {
            return ManagementSnapIn.iconsIndex[nodeName];
        }
    }
}

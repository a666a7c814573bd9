/*
 * Builds and maintains the console's scope tree: one node per management server under a shared
 * root, each with a subtree that depends on the user's permissions, kept current by a periodic
 * status poll. AddServerNode registers a server and shows it as connecting. CreateServerSubTree
 * then builds its children, starts its 15-second polling timer and raises Add. Polls and
 * pending-list notifications both run through RefreshServerStatus, whose results reach node names
 * and icons through SetServerConnectionStatus and the count setters. Three dictionaries keyed by
 * the same server address string hold the nodes, timers and refreshers, and RemoveServer clears
 * all three before the node leaves the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common;
using TreeViewEventHandler = Management.ClientCommon.Views.TreeViewEventHandler;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    /// <summary>
    /// Every public member looks servers up by the exact address string given to AddServerNode, so
    /// a server registered under one spelling is not found under another.
    /// </summary>
    public class ManagementTreePresenter : IManagementTreePresenter
    {
        #region Private fields and events

        /// <summary>
        /// Shared by all instances and used for connection failures and refresher setup errors.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ManagementTreePresenter));

        private readonly IManagementTreeNode rootNode;
        private readonly IManagementSnapin snapin;
        /// <summary>
        /// Maps a server address to its top-level node. Only AddServerNode fills it and only
        /// RemoveServerNode empties it; GetNode and the setters return quietly for addresses that
        /// are not here.
        /// </summary>
        private readonly Dictionary<string, IManagementTreeNode> serverNodes = new Dictionary<string, IManagementTreeNode>();
        /// <summary>
        /// Holds one polling timer per server, added once the subtree exists. A second
        /// CreateServerSubTree for the same address would throw in Dictionary.Add.
        /// </summary>
        private readonly Dictionary<string, Timer> timers = new Dictionary<string, Timer>();
        /// <summary>
        /// Holds the pending-list subscriptions made in SnapinAfterLoad, so that RemoveServer can
        /// detach the same handler instance it attached.
        /// </summary>
        private readonly Dictionary<string, ServerNodeViewRefresher> viewRefreshers = new Dictionary<string, ServerNodeViewRefresher>();
        /// <summary>
        /// Folder trees go through TreeArranger; collection and role trees go through
        /// SimpleTreeArranger, which takes a node factory callback.
        /// </summary>
        private readonly TreeArranger treeArranger;
        private readonly INodeCreator nodeCreator;
        private readonly SimpleTreeArranger simpleTreeArranger;

        #endregion

        public ManagementTreePresenter(IManagementTreeNode rootNode, IManagementSnapin snapin)
        {
            this.rootNode = rootNode;
            this.snapin = snapin;
            // The root uses the "root" icon in both states, so selecting it does not swap its
            // image.
            rootNode.ImageIndex = ClientEnvironment.NodeTypes.GetNodeIconIndex("root");
            rootNode.SelectedImageIndex = rootNode.ImageIndex;

            // The AfterLoad handler touches only viewRefreshers and the snapin it is given, so it
            // is safe to attach before the remaining fields are assigned.
            snapin.Loader.AfterLoad += SnapinAfterLoad;

            this.nodeCreator = new NodeCreator(snapin);
            // TreeArranger gets the same NodeCreator, so folder nodes are built the same way as
            // the other nodes in the tree.
            this.treeArranger = new TreeArranger(nodeCreator);
            this.simpleTreeArranger = new SimpleTreeArranger();
        }

        public Timer GetTreeUpdateTimer(string serverIp)
        {
            Timer timer;
            // TryGetValue leaves timer null when the address has no subtree yet or has been
            // removed, so callers get null rather than an exception.
            timers.TryGetValue(serverIp, out timer);
            return timer;
        }

        /// <summary>
        /// Sets the server connection status.
        /// </summary>
        public void SetServerConnectionStatus(string serverIp, ServerStatus status)
        {
            // An address missing from serverNodes is ignored, for example a status that arrives
            // for a server that has already been removed.
            IManagementTreeNode serverNode;
            serverNodes.TryGetValue(serverIp, out serverNode);
            if (serverNode == null)
            {
                return;
            }

            // The node keeps its last status as the enum's string form, written by
            // UpdateServerNode. Returning on a match means the dialogs below appear once per
            // change instead of on every poll. For example, two CommunicationError polls in a row
            // show one dialog; after an Up poll, a later CommunicationError shows it again.
            string statusFromServer = ScopeNodeUtils.GetProperty(serverNode, NodeTagProperties.SERVER_CONECCTED);
            if (statusFromServer == status.ToString())
            {
                return;
            }

            // Only the communication and authorization states open a dialog; Down, Up and
            // Connecting only change the node's name and icon.
            if (status == ServerStatus.CommunicationError)
            {
                ((IManagementConsole)rootNode.Snapin).ShowErrorDialog(ManagementStrings.ServerCommunicationError(serverIp), ManagementStrings.ServerConnection());
            }

            if (status == ServerStatus.AuthorizationError)
            {
                ((IManagementConsole)rootNode.Snapin).ShowErrorDialog(ManagementStrings.AccessIsDenied(), ManagementStrings.SecurityError());
            }

            UpdateServerNode(serverNode, serverIp, status);
        }

        private static string GetServerNodeDisplayName(ServerStatus status, string address)
        {
            // Every status starts with the same server name built from the address, and only the
            // suffix differs. Down and any status not listed fall to the default server-down
            // suffix.
            switch (status)
            {
                case ServerStatus.Up:
                    return ManagementStrings.EvteToMirageServerName(address);
                case ServerStatus.CommunicationError:
                    return ManagementStrings.EvteToMirageServerName(address) + ManagementStrings.CommunicationError();
                case ServerStatus.AuthorizationError:
                    return ManagementStrings.EvteToMirageServerName(address) + ManagementStrings.AuthorizationError();
                case ServerStatus.InitializingCommunication:
                    return ManagementStrings.EvteToMirageServerName(address) + ManagementStrings.Connecting();
                default:
                    return ManagementStrings.EvteToMirageServerName(address) + ManagementStrings.ServerDown();
            }
        }

        private static void UpdateServerNode(IManagementTreeNode serverNode, string serverIp, ServerStatus serverStatus)
        {
            // The status is stored first, so the next SetServerConnectionStatus call compares
            // against this value.
            ScopeNodeUtils.SetProperty(serverNode, NodeTagProperties.SERVER_CONECCTED, serverStatus.ToString());
            serverNode.DisplayName = GetServerNodeDisplayName(serverStatus, serverIp);
            serverNode.ImageIndex = ClientEnvironment.NodeTypes.GetIconIndexForServerState(serverStatus);
            // The selected icon is kept equal to the normal one, so the state icon stays visible
            // while the node is selected.
            serverNode.SelectedImageIndex = serverNode.ImageIndex;
        }

        public void SetPendingDevicesCount(string serverIp, int count)
        {
            // This is null when the server is unknown or when the user lacked ViewDevices, because
            // the pending node is only created under that permission.
            IManagementTreeNode inventoryPendingNode = GetNode(NodeType.InventoryPending, serverIp);
            if (inventoryPendingNode == null)
            {
                return;
            }
            // A count of zero or less leaves the bare label; a count of 7 appends " (7)".
            string countString = (count > 0) ? " (" + count + ")" : "";
            inventoryPendingNode.DisplayName = ManagementStrings.PendingDevices() + countString;
        }

        public void SetProblematicCvdsCount(string serverIp, int count)
        {
            // The problematic node is created only with ViewCvds; without it this method does
            // nothing.
            IManagementTreeNode inventoryProblematicNode = GetNode(NodeType.WorstCvdOffenders, serverIp);
            if (inventoryProblematicNode == null)
            {
                return;
            }
            string countString = (count > 0) ? " (" + count + ")" : "";
            inventoryProblematicNode.DisplayName = ManagementStrings.ProblematicCvds() + countString;
        }

        public IManagementTreeNode GetNode(NodeType type, string serverIp)
        {
            IManagementTreeNode serverNode;
            serverNodes.TryGetValue(serverIp, out serverNode);
            if (serverNode == null)
            {
                return null;
            }
            // Returns the first node of the given type anywhere below the server, or null.
            return FindNode(serverNode, type);
        }

        private static IManagementTreeNode FindNode(IManagementTreeNode parentNode, NodeType nodeType)
        {
            // Searches depth-first in pre-order: each child is tested before its own children, and
            // the first match wins. So if two nodes shared a type, the one reached first in
            // ChildNodes order is returned. A child that is not an IManagementTreeNode is skipped
            // along with everything below it.
            var nodeEnumerator = parentNode.ChildNodes.GetEnumerator();
            while (nodeEnumerator.MoveNext())
            {
                IManagementTreeNode currentNode = nodeEnumerator.Current as IManagementTreeNode;
                if (currentNode != null)
                {
                    var isNodeWithSpecifiedTypeFound = currentNode.Type == nodeType;
                    if (isNodeWithSpecifiedTypeFound)
                    {
                        return currentNode;
                    }
                    IManagementTreeNode resultNode = FindNode(currentNode, nodeType);
                    if (resultNode != null)
                    {
                        return resultNode;
                    }
                }
            }
            // Null when no descendant matches; GetNode passes it straight through to its callers.
            return null;
        }

        public void RebuildCollectionTree(IList<CollectionInfo> collectionsListFromServer, string serverIp)
        {
            // This is null if the server is unknown or the Collections node was never created for
            // lack of ViewCvds; the value is handed to the arranger unchanged.
            IManagementTreeNode collectionTreeRootNode = GetNode(NodeType.Collection, serverIp);
            // CreateCollectionNode is passed as the factory the arranger uses to build nodes for
            // collections.
            simpleTreeArranger.RebuildCollectionTree(collectionTreeRootNode, collectionsListFromServer, serverIp,
                CreateCollectionNode);
        }

        public void RebuildFolderTree(IList<FolderInfo> folderListFromServer, string serverIp)
        {
            // The Folder-typed node exists only when the user has ManageFolders.
            IManagementTreeNode folderTreeRootNode = GetNode(NodeType.Folder, serverIp);
            treeArranger.ArrangeFolders(serverIp, folderListFromServer, folderTreeRootNode);
        }

        public void RebuildRolesTree(IList<RoleInfo> rolesListFromServer, IManagementTreeNode rolesRootNode, string serverIp)
        {
            // Unlike the collection and folder rebuilds, the caller supplies the roles root
            // directly instead of it being looked up by type.
            simpleTreeArranger.RebuildRolesTree(rolesRootNode, rolesListFromServer, serverIp, CreateRoleNode);
        }

        private IManagementTreeNode CreateRoleNode(RoleInfo roleInfo, string name, string serverIp)
        {
            // Typed Undefined, so FindNode never returns a role node; the list view under it is
            // added as a child through Add.
            IManagementTreeNode roleTreeNode = nodeCreator.CreateTreeNode(serverIp, name, "users_and_roles", true,
                NodeType.Undefined);
            roleTreeNode.Add(name, ClientEnvironment.NodeTypes.RoleGroupsListViewNodeType, ClientEnvironment.NodeTypes.ListContainerType);
            // The node carries the whole RoleInfo as XML text under ITEM_ID, whereas collection
            // nodes store only an id there.
            ScopeNodeUtils.SetProperty(roleTreeNode, NodeTagProperties.ITEM_ID, XmlUtils.XmlSerializeObjectToString(roleInfo));

            return roleTreeNode;
        }

        private IManagementTreeNode CreateCollectionNode(CollectionInfo collection, string name, string serverIp)
        {
            // A collection without a Filter is regular. One with a Filter gets the "dynamic_cvds"
            // icon and the dynamic collection list view type.
            bool isRegularCollection = collection.Filter == null;

            IManagementTreeNode collectionNode = isRegularCollection ? nodeCreator.CreateTreeNodeWithListView(serverIp, name, "cvds", true, ClientEnvironment.NodeTypes.CollectionCvdListViewNodeType, NodeType.Undefined) :
                 nodeCreator.CreateTreeNodeWithListView(serverIp, name, "dynamic_cvds", true, ClientEnvironment.NodeTypes.DynamicCollectionCvdListViewNodeType, NodeType.Undefined);

            // The collection id is stored in its string form under ITEM_ID.
            ScopeNodeUtils.SetProperty(collectionNode, NodeTagProperties.ITEM_ID, collection.CollectionId.Id.ToString());

            return collectionNode;
        }

        /// <summary>
        /// Creates a node for the new server.
        /// </summary>
        public void AddServerNode(string serverIp)
        {
            IManagementTreeNode serverNode = ClientEnvironment.NodeTypes.CreateManagementTreeNode(snapin, true, serverIp);
            // Dictionary.Add throws ArgumentException for an address that is already registered,
            // before anything is inserted into the tree.
            serverNodes.Add(serverIp, serverNode);

            // A new server shows as connecting until the first poll reports otherwise.
            UpdateServerNode(serverNode, serverIp, ServerStatus.InitializingCommunication);
            // Inserting at index 0 puts the most recently added server first under the root.
            rootNode.ChildNodes.Insert(0, serverNode);
            // The remove action first stops the timer, detaches the refresher and removes the
            // node, then notifies Remove subscribers.
            serverNode.AddAction(ManagementStrings.RemoveServer(), -1, () => { RemoveServer(serverIp); RaiseRemoveEvent(serverIp); });
        }

        /// <summary>
        /// Creates the sub tree for a management server.
        /// </summary>
        public void CreateServerSubTree(string serverIp)
        {
            IManagementTreeNode serverNode;
            // Only servers registered through AddServerNode get a subtree; any other address is
            // ignored.
            if (!serverNodes.TryGetValue(serverIp, out serverNode))
            {
                return;
            }

            // Child order follows the Add calls below. The web console and common wizards nodes
            // are added for any user, and the rest only with the matching permission.
            serverNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithMessage(serverIp, ManagementStrings.WebConsole(), "root", true, ManagementStrings.WebConsole(), ManagementStrings.WebConsoleExplanation(), NodeType.Undefined));
            serverNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithView(serverIp, ManagementStrings.CommonWizards(), "common_tasks", true, ClientEnvironment.NodeTypes.CommonTasksViewNodeType, ClientEnvironment.NodeTypes.CommonTasksContainerType, NodeType.Undefined));

            if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewDashboard))
            {
                serverNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithView(serverIp, ManagementStrings.Dashboard(), "dashboard", true, ClientEnvironment.NodeTypes.DashboardFormViewType, ClientEnvironment.NodeTypes.DashboardControlContainerType, NodeType.Undefined));
            }

            if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewTasks))
            {
                serverNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.TaskMonitoring(), "tasks", true, ClientEnvironment.NodeTypes.TasksListViewNodeType, NodeType.TasksContainer));
            }

            // The Inventory container appears if either permission holds, and each permission then
            // adds its own group of children.
            if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewCvds) ||
                UserActionPermissions.ActionPermission(serverIp, UserActions.ViewDevices))
            {
                IManagementTreeNode inventoryNode = nodeCreator.CreateTreeNode(serverIp, ManagementStrings.Inventory(), "cvds", false, NodeType.Undefined);
                serverNode.ChildNodes.Add(inventoryNode);

                if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewCvds))
                {
                    inventoryNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.AllCVDs(), "cvds", true, ClientEnvironment.NodeTypes.CvdListViewNodeType, NodeType.Cvd));
                    inventoryNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.Archive(), "archive", true, ClientEnvironment.NodeTypes.ArchiveCvdListViewNodeType, NodeType.Undefined));
                    // Typed Collection, so RebuildCollectionTree can find it through GetNode.
                    inventoryNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.Collections(), "cvds", false, ClientEnvironment.NodeTypes.CollectionListViewNodeType, NodeType.Collection));
                    // Typed WorstCvdOffenders, so SetProblematicCvdsCount can locate it and append
                    // the count.
                    inventoryNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.ProblematicCvds(), "problematic_cvds", true, ClientEnvironment.NodeTypes.ProblematicCvdListViewNodeType, NodeType.WorstCvdOffenders));
                }
                if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewDevices))
                {
                    inventoryNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.AssignedDevices(), "device", true, ClientEnvironment.NodeTypes.AssignedListViewNodeType, NodeType.Assigned));
                    // Typed InventoryPending, so SetPendingDevicesCount can locate it and append
                    // the count.
                    inventoryNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.PendingDevices(), "device_inventory_pending", true, ClientEnvironment.NodeTypes.PendingListViewNodeType, NodeType.InventoryPending));
                    inventoryNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.RejectedDevices(), "device_inventory_rejected", true, ClientEnvironment.NodeTypes.RejectedListViewNodeType, NodeType.Undefined));
                }
            }

            // biNode stays null unless one of the three permissions holds; layer children are only
            // added for ViewBaseImages or ViewReferenceCvds, so a user with ManageFolders alone gets
            // an empty composer node.
            IManagementTreeNode biNode = null;
            if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewBaseImages) ||
                UserActionPermissions.ActionPermission(serverIp, UserActions.ViewReferenceCvds) ||
                UserActionPermissions.ActionPermission(serverIp, UserActions.ManageFolders))
            {
                biNode = nodeCreator.CreateTreeNode(serverIp, ManagementStrings.ImageComposer(), "base_images", false, NodeType.Undefined);
                serverNode.ChildNodes.Add(biNode);
            }

            if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewBaseImages) ||
                UserActionPermissions.ActionPermission(serverIp, UserActions.ViewReferenceCvds))
            {
                if (biNode != null)
                {
                    biNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.BaseLayers(), "base_images", true, ClientEnvironment.NodeTypes.BaseLayerListViewNodeType, NodeType.Undefined));
                    biNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.AppLayers(), "app_layer", true, ClientEnvironment.NodeTypes.AppLayerListViewNodeType, NodeType.Undefined));
                    if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewReferenceCvds))
                    {
                        biNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.ReferenceCvds(), "reference_cvds", true, ClientEnvironment.NodeTypes.ReferenceCvdListViewNodeType, NodeType.Reference));
                    }
                    // Layer rules also need ViewBiRules, while the layer assignments view is added
                    // whenever this block runs.
                    if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewBiRules))
                    {
                        biNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.LayerRules(), "base_images", true, ClientEnvironment.NodeTypes.BiRulesListViewNodeType, NodeType.Undefined));
                    }
                    biNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithView(serverIp, ManagementStrings.LayerAssignments(), "layer_ass", true, ClientEnvironment.NodeTypes.LayerAssignmentViewNodeType,
                        ClientEnvironment.NodeTypes.LayerAssignmentControlContainerType, NodeType.LayerAssignment));
                }
            }

            if (UserActionPermissions.ActionPermission(serverIp, UserActions.ManageFolders))
            {
                IManagementTreeNode foldersLibraryNode = nodeCreator.CreateTreeNode(serverIp, ManagementStrings.DriverLibrary(), "drivers_lib", false, NodeType.Undefined);
                serverNode.ChildNodes.Add(foldersLibraryNode);
                foldersLibraryNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.Profiles(), "profiles", true, ClientEnvironment.NodeTypes.ProfileListViewNodeType, NodeType.Role));
                // Typed Folder, so RebuildFolderTree can locate this node through GetNode.
                IManagementTreeNode folders = nodeCreator.CreateTreeNode(serverIp, ManagementStrings.Folders(), "folders", false, NodeType.Folder);
                foldersLibraryNode.ChildNodes.Add(folders);
                
                // The folder presenter runs RebuildTree on the Folders node before the All entry
                // below is appended to it.
                InitFolderPresenter(serverIp, folders);
                folders.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.All(), "folders", true, ClientEnvironment.NodeTypes.AllDriversListViewNodeType, NodeType.Undefined));
            }

            // The Reports container needs ViewReports, and each report under it has its own extra
            // permission check.
            if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewReports))
            {

                IManagementTreeNode reportsNode = nodeCreator.CreateTreeNode(serverIp, ManagementStrings.Reports(), "reports", false, NodeType.Undefined);
                serverNode.ChildNodes.Add(reportsNode);
                // The storage usage report also needs ViewConfiguration.
                if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewConfiguration))
                {
                    IManagementTreeNode serverStorageUsageNode = nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.StorageUsage(), "reports", true, ClientEnvironment.NodeTypes.ServerStorageReportsListViewNodeType, NodeType.Undefined);
                    reportsNode.ChildNodes.Add(serverStorageUsageNode);
                }
                if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewBaseImages))
                {
                    IManagementTreeNode biUpdateDryRunsNode = nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.LayerDry_Run_Programs(), "reports", true, ClientEnvironment.NodeTypes.BIUpdateDryRunProgramLevelReportsListViewNodeType, NodeType.Undefined);
                    reportsNode.ChildNodes.Add(biUpdateDryRunsNode);

                    IManagementTreeNode biUpdateDryRunsModuleNode = nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.LayerDry_Run_Modules(), "reports", true, ClientEnvironment.NodeTypes.BIUpdateDryRunModuleLevelReportsListViewNodeType, NodeType.Undefined);
                    reportsNode.ChildNodes.Add(biUpdateDryRunsModuleNode);                
                }
                if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewDevices))
                {
                    IManagementTreeNode deviceHardwareReportNode = nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.DeviceHardwareReport(), "reports", true, ClientEnvironment.NodeTypes.DeviceHardwareReportsListViewNodeType, NodeType.Undefined);
                    reportsNode.ChildNodes.Add(deviceHardwareReportNode);
                }

                if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewReports))
                {
                    IManagementTreeNode cvdIntegrityReportNode = nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.CvdIntegrityReport(), "reports", true, ClientEnvironment.NodeTypes.CvdIntegrityReportsListViewNodeType, NodeType.CvdIntegrityReport);
                    reportsNode.ChildNodes.Add(cvdIntegrityReportNode);

                    IManagementTreeNode layerIntegrityReportNode = nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.LayerIntegrityReport(), "reports", true, ClientEnvironment.NodeTypes.LayerIntegrityReportsListViewNodeType, NodeType.LayerIntegrityReport);
                    reportsNode.ChildNodes.Add(layerIntegrityReportNode);
                }
            }

            if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewEvents) ||
                UserActionPermissions.ActionPermission(serverIp, UserActions.ViewTransactions))
            {
                IManagementTreeNode logsNode = nodeCreator.CreateTreeNode(serverIp, ManagementStrings.Logs(), "logs", false, NodeType.Undefined);
                serverNode.ChildNodes.Add(logsNode);
                if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewEvents))
                {
                    logsNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.EventLog(), "logs", true, ClientEnvironment.NodeTypes.SystemEventListViewNodeType, NodeType.SystemLog));
                    logsNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.ManagerJournal(), "logs", true, ClientEnvironment.NodeTypes.AuditEventListViewNodeType, NodeType.Undefined));
                }
                if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewTransactions))
                {
                    logsNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.TransactionLog(), "logs", true, ClientEnvironment.NodeTypes.TransactionListViewNodeType, NodeType.TransactionLog));
                }
            }

            // Users and roles appear as a view node, not a list view, and require
            // ViewSecurityRoles.
            if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewSecurityRoles))
            {
                serverNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithView(serverIp, ManagementStrings.UsersAndRoles(), "users_and_roles", false, ClientEnvironment.NodeTypes.RoleListViewNodeType,
                    ClientEnvironment.NodeTypes.RolesViewContainerType, NodeType.Undefined));
            }

            if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewConfiguration))
            {
                IManagementTreeNode configurationNode = nodeCreator.CreateTreeNode(serverIp, ManagementStrings.SystemConfiguration(), "configuration", false, NodeType.Undefined);
                serverNode.ChildNodes.Add(configurationNode);
                if (UserActionPermissions.ActionPermission(serverIp, UserActions.ManageConfiguration))
                {
                    // The Settings action appears only with ManageConfiguration and opens a
                    // cluster configuration presenter through ConfigureAction.
                    configurationNode.AddAction(ManagementStrings.Settings(), -1, () => ConfigureAction(serverIp));
                }
                configurationNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.Servers(), "servers", true, ClientEnvironment.NodeTypes.ServerListNodeType, NodeType.Undefined));
                configurationNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.Volumes(), "volumes", true, ClientEnvironment.NodeTypes.VolumeListNodeType, NodeType.Undefined));
                configurationNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.Gateways(), "gateways", true, ClientEnvironment.NodeTypes.GatewayServerListNodeType, NodeType.Undefined));
                if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewDevices))
                {
                    configurationNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.BranchReflectors(), "proxies", true, ClientEnvironment.NodeTypes.ProxyListViewNodeType, NodeType.Proxy));
                }
                if (UserActionPermissions.ActionPermission(serverIp, UserActions.ViewPolicies))
                {
                    configurationNode.ChildNodes.Add(nodeCreator.CreateTreeNodeWithListView(serverIp, ManagementStrings.CvdPolicies(), "policies", true, ClientEnvironment.NodeTypes.PolicyListViewNodeType, NodeType.Undefined));
                }
            }

            // The timer starts only after the subtree exists, so the first poll's counts have
            // nodes to land on where the permissions allowed them.
            SetRefreshServerStatusTimer(serverIp);

            // Add subscribers are notified after the timer is registered, so GetTreeUpdateTimer
            // already returns it inside their handlers.
            RaiseAddEvent(serverIp);
        }

        /// <summary>
        /// Removes a node from the tree.
        /// </summary>
        public void RemoveServerNode(string serverIp)
        {
            IManagementTreeNode serverNode;
            serverNodes.TryGetValue(serverIp, out serverNode);
            if (serverNode == null)
            {
                return;
            }

            // Only the node and the permissions are removed here; RemoveServer stops the timer and
            // detaches the refresher before calling this.
            serverNodes.Remove(serverIp);
            rootNode.ChildNodes.Remove(serverNode);

            // Permissions held for this address are removed together with the node.
            UserActionPermissions.RemoveServerUserPermissions(serverIp);
        }

        #region Events

        /// <summary>
        /// Backing delegate for the Add event; null means there are no subscribers.
        /// </summary>
        private TreeViewEventHandler vh;

        /// <summary>
        /// Occurs when [add].
        /// </summary>
        public event TreeViewEventHandler Add
        {
            add
            {
                // Subscribes without a lock. The combined delegate is built from a snapshot and
                // swapped in only if the field still holds that snapshot. If another thread
                // changed it in the meantime, CompareExchange returns the newer value and the loop
                // retries with it. Delegates are immutable, so a failed attempt leaves nothing
                // shared half-changed.
                TreeViewEventHandler original, exchanged;
                do
                {
                    original = vh;
                    TreeViewEventHandler newValue = (TreeViewEventHandler)Delegate.Combine(original, value);
                    exchanged = System.Threading.Interlocked.CompareExchange(ref vh, newValue, original);
                }
                while (exchanged != original);
            }
            remove
            {
                // Same retry loop. Delegate.Remove returns null once the last handler is gone,
                // which makes RaiseAddEvent skip the call.
                TreeViewEventHandler original, exchanged;
                do
                {
                    original = vh;
                    TreeViewEventHandler newValue = (TreeViewEventHandler)Delegate.Remove(original, value);
                    exchanged = System.Threading.Interlocked.CompareExchange(ref vh, newValue, original);
                }
                while (exchanged != original);
            }
        }

        /// <summary>
        /// Backing delegate for the Remove event, which the server node's remove action raises.
        /// </summary>
        private TreeViewEventHandler vi;

        /// <summary>
        /// Occurs when [remove].
        /// </summary>
        public event TreeViewEventHandler Remove
        {
            add
            {
                // Same compare-and-swap pattern as the Add event.
                TreeViewEventHandler original, exchanged;
                do
                {
                    original = vi;
                    TreeViewEventHandler newValue = (TreeViewEventHandler)Delegate.Combine(original, value);
                    exchanged = System.Threading.Interlocked.CompareExchange(ref vi, newValue, original);
                }
                while (exchanged != original);
            }
            remove
            {
                TreeViewEventHandler original, exchanged;
                do
                {
                    original = vi;
                    TreeViewEventHandler newValue = (TreeViewEventHandler)Delegate.Remove(original, value);
                    exchanged = System.Threading.Interlocked.CompareExchange(ref vi, newValue, original);
                }
                while (exchanged != original);
            }
        }

        private void RaiseAddEvent(string serverIp)
        {
            // Handlers receive only the server address.
            if (vh != null)
            {
                vh(serverIp);
            }
        }

        private void RaiseRemoveEvent(string serverIp)
        {
            // Raised only from the remove action after RemoveServer; calling RemoveServerNode
            // directly does not raise it.
            if (vi != null)
            {
                vi(serverIp);
            }
        }

        #endregion

        /// <summary>
        /// Starts timers for the management server.
        /// </summary>
        private void SetRefreshServerStatusTimer(string serverIp)
        {
            // A System.Windows.Forms.Timer runs Tick on the UI thread that created it. An interval
            // of 15000 ms gives one status poll per server every 15 seconds.
            Timer timer = new Timer();
            timer.Interval = 15000;
            // The address is carried in Tag, so one Tick handler can serve every server's timer.
            timer.Tag = serverIp;
            timer.Tick += RefreshServerStatus;
            timer.Enabled = true;
            timers.Add(serverIp, timer);
        }

        /// <summary>
        /// Refresh the screen.
        /// </summary>
        private void RefreshServerStatus(object sender, EventArgs ea)
        {
            // The timer is off while the request runs and is turned back on only by the last
            // delegate passed to ASyncInvoke, so a slow server does not get overlapping polls.
            Timer timer = (Timer)sender;
            timer.Enabled = false;
            string serverIp = (string)timer.Tag;

            // Both lambdas capture these locals: the first fills them from the server's reply, and
            // the second reads them to update the tree.
            int countPending = 0;
            int countProblematic = 0;
            int serversUp = 0;
            int totalServers = 0;

            snapin.Loader.ASyncInvoke(serverIp,
                () =>
                {
                    var api = snapin.ManagementApi(serverIp);

                    MiniServerStatus serverStatus = api.GetServerStatus();
                    countPending = serverStatus.PendingContainers;
                    countProblematic = serverStatus.ProblematicCvds;
                    serversUp = serverStatus.ServersUp;
                    totalServers = serverStatus.TotalServers;
                },
                () =>
                {
                    // For example, TotalServers 3 with ServersUp 1 gives Up, and ServersUp 0 gives
                    // Down. The success path never produces the error states; those come only from
                    // the error handler below.
                    SetServerConnectionStatus(serverIp, GetServerStatusIcon(totalServers, serversUp));
                    SetPendingDevicesCount(serverIp, countPending);
                    SetProblematicCvdsCount(serverIp, countProblematic);
                },
                (Exception e) =>
                {
                    // Access-denied is checked before the general communication test, so it is
                    // reported as an authorization error.
                    if (e is System.ServiceModel.Security.SecurityAccessDeniedException)
                    {
                        logger.Info("Authorization Error", e);
                        SetServerConnectionStatus(serverIp, ServerStatus.AuthorizationError);
                        return;
                    }
                    // Exceptions that match neither case are only logged and leave the node's
                    // status unchanged.
                    if (ManagementCommunicationErrors.IsCommunicationError(e))
                    {
                        logger.InfoFormat("Communication Error: " + e.Message);
                        SetServerConnectionStatus(serverIp, ServerStatus.CommunicationError);
                        return;
                    }
                    //Log all other exceptions
                    logger.Error("Server Error: ", e);
                },
                () =>
                {
                    timer.Enabled = true;
                });
        }

        /// <summary>
        /// Gets status from two integers.
        /// </summary>
        /// <param name="total">The total servers.</param>
        /// <param name="up">The servers up.</param>
        /// <returns></returns>
        private static ServerStatus GetServerStatusIcon(int total, int up)
        {
            // A server that reports no member servers, or none running, counts as down; a single
            // running member is enough for Up.
            if (total == 0 || up == 0)
            {
                return ServerStatus.Down;
            }

            return ServerStatus.Up;
        }

        /// <summary>
        /// Removes the server.
        /// </summary>
        private void RemoveServer(string serverIp)
        {
            // Stop timers
            Timer timer;
            // Disposing the timer stops further polls, and removing it from the map makes
            // GetTreeUpdateTimer return null afterwards.
            timers.TryGetValue(serverIp, out timer);
            if (timer != null)
            {
                timer.Dispose();
                timers.Remove(serverIp);
            }

            // Unsubscribe from refresh events
            ServerNodeViewRefresher refresher;
            viewRefreshers.TryGetValue(serverIp, out refresher);
            if (refresher != null)
            {
                // The same refresher instance that was attached is detached here. The refresher
                // indexes timers by this address, so it must stop firing once that timer entry is
                // gone.
                snapin.ManagementApi(serverIp).PendingListChange -= refresher.RefreshView;
                viewRefreshers.Remove(serverIp);
            }

            // The node is removed last, after polling and notifications for the server have been
            // shut down.
            RemoveServerNode(serverIp);
        }

        private void InitFolderPresenter(string serverIp, IManagementTreeNode node)
        {
            // The folder presenter receives this server's API and the Folders node; this class
            // keeps no reference to it.
            var api = snapin.ManagementApi(serverIp);
            IFolderPresenter folderPresenter = ClientEnvironment.CreateFolderPresenter(node, serverIp, api, snapin);
            folderPresenter.RebuildTree();
        }

        /// <summary>
        /// Binds the custom cluster configuration form.
        /// </summary>
        /// <param name="serverIp">Server IP</param>
        private void ConfigureAction(string serverIp)
        {
            // Each Settings click creates and shows a new configuration presenter.
            var api = snapin.ManagementApi(serverIp);
            var presenter = ClientEnvironment.CreateClusterConfigurationPresenter(serverIp, api, snapin);
            presenter.Show();
        }

        /// <summary>
        /// Defines refresh events for server.
        /// </summary>
        private void SnapinAfterLoad(IManagementSnapin source, string serverIp)
        {
            try
            {
                // Dictionary.Add throws before the subscription line when the address already has
                // a refresher, so a repeated load does not attach a second handler; the general
                // catch below logs that exception.
                ServerNodeViewRefresher viewRefresher = new ServerNodeViewRefresher(this, serverIp);
                viewRefreshers.Add(serverIp, viewRefresher);
                source.ManagementApi(serverIp).PendingListChange += viewRefresher.RefreshView;
            }
            catch (System.ServiceModel.EndpointNotFoundException exc)
            {
                logger.Error("", exc);
            }
            catch (System.Runtime.Remoting.RemotingException exc)
            {
                logger.Error("", exc);
            }
            catch (Exception exc)
            {
                // Exceptions that ExceptionUtils judges fatal are rethrown with their stack kept.
                // All others, including the two endpoint failures above, are only logged, and the
                // server then runs without pending-list refreshes.
                if (ExceptionUtils.IsExceptionFatal(exc)) throw;
                
                logger.Error("", exc);
            }
        }

        /// <summary>
        /// Binds one server address to the presenter, so the API's PendingListChange callback,
        /// which passes only the API, can trigger that server's status refresh.
        /// </summary>
        private class ServerNodeViewRefresher
        {
            private readonly ManagementTreePresenter parent;
            private readonly string serverIp;

            public ServerNodeViewRefresher(ManagementTreePresenter parent, string serverIp)
            {
                this.parent = parent;
                this.serverIp = serverIp;
            }

            public void RefreshView(IManagementApi stub)
            {
                // Reuses the polling path by passing the server's timer as the sender. This
                // requires a timer entry for the address, which exists only between
                // CreateServerSubTree and RemoveServer; otherwise the indexer throws
                // KeyNotFoundException.
                parent.RefreshServerStatus(parent.timers[serverIp], null);
            }
        }
    }
}

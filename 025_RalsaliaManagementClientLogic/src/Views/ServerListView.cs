/*
 * Shows the server nodes of one management server as a paged, sortable list, with one column class
 * for each displayed server property. OnInitialize sets the default sort to server ID ascending
 * and builds a paging model from the server query. That model matches rows across refreshes by
 * their long ID. It then creates the presenter and registers the context-menu and toolbar actions.
 * The actions exist only for users allowed to manage configuration. Selection changes switch them
 * on or off by the selected servers' status, and invoking an action raises an event carrying the
 * selected nodes, which other code subscribes to.
 */
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class ServerListView : StandardListView<ServerNode>, IServerListView
    {
        #region IServerListView Members

        [Serializable]
        public class IdColumn : IDColumnInfo<ServerNode>
        {
            public IdColumn()
                : base(ElementProperties.SERVER_ID)
            {
            }

            protected override string InnerCalculatePresentedString(ServerNode item)
            {
                // The server ID is shown as its plain numeric text.
                return item.ID.ToString();
            }



            public override ColumnInfo Clone()
            {
                IdColumn column = new IdColumn();
                column.DisplayName = DisplayName;
                column.Size = Size;
                return column;
            }
        }

        [Serializable]
        public class NameColumn : GenericColumnInfo<ServerNode>
        {
            public NameColumn()
                : base(ElementProperties.SERVER_NAME, 150)
            {
            }

            protected override string InnerCalculatePresentedString(ServerNode item)
            {
                // A null server name is shown as an empty cell.
                return item.Server ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                NameColumn column = new NameColumn();
                column.DisplayName = DisplayName;
                column.Size = Size;
                column.Visible = Visible;
                return column;
            }
        }

        [Serializable]
        public class UpColumn : GenericColumnInfo<ServerNode>
        {
            public UpColumn()
                : base(ElementProperties.SERVER_UP, 100)
            {
            }

            public override ColumnType ColumnType
            {
                get { return ColumnType.Icon; }
            }

            public override object CalculatePresentedIcon(object item)
            {
                // Only Up gets the success icon; Down and every other status get the failure icon.
                return ((ServerNode)item).Up != ServerNodeStatus.Up ? IconsList.TRANSACTION_FAIL : IconsList.TRANSACTION_SUCCESS;
            }

            protected override string InnerCalculatePresentedString(ServerNode item)
            {
                // Three-way text: Up and Down have their own strings, and any status that is
                // neither is reported as a version mismatch.
                if (item.Up == ServerNodeStatus.Up) return ManagementStrings.Up();
                return item.Up == ServerNodeStatus.Down ? ManagementStrings.Down() : ManagementStrings.VersionMismatch();
            }

            public override ColumnInfo Clone()
            {
                UpColumn column = new UpColumn();
                column.DisplayName = DisplayName;
                column.Size = Size;
                column.Visible = Visible;
                return column;
            }
        }


        [Serializable]
        public class CpuColumn : GenericColumnInfo<ServerNode>
        {
            public CpuColumn()
                : base(ElementProperties.SERVER_CPU)
            {
            }

            protected override string InnerCalculatePresentedString(ServerNode item)
            {
                // The CPU value is shown as a percentage; a value of 42 displays as "42%".
                return item.Cpu + "%";
            }

            public override ColumnInfo Clone()
            {
                CpuColumn column = new CpuColumn();
                column.DisplayName = DisplayName;
                column.Size = Size;
                column.Visible = Visible;
                return column;
            }
        }

        [Serializable]
        public class UsedMemoryColumn : GenericColumnInfo<ServerNode>
        {
            public UsedMemoryColumn()
                : base(ElementProperties.SERVER_USED_MEMORY, 120)
            {
            }

            protected override string InnerCalculatePresentedString(ServerNode item)
            {
                // The value is shown in megabytes as is, with no unit conversion; 2048 displays as
                // "2048 MB".
                return item.UsedMemory + " MB";
            }



            public override ColumnInfo Clone()
            {
                UsedMemoryColumn column = new UsedMemoryColumn();
                column.DisplayName = DisplayName;
                column.Size = Size;
                column.Visible = Visible;
                return column;
            }
        }

        [Serializable]
        public class TotalRamColumn : GenericColumnInfo<ServerNode>
        {
            public TotalRamColumn()
                : base(ElementProperties.SERVER_TOTAL_RAM, 120)
            {
            }

            protected override string InnerCalculatePresentedString(ServerNode item)
            {
                // As with used memory, the number is taken as megabytes and only gets the " MB"
                // suffix.
                return item.TotalRAM + " MB";
            }



            public override ColumnInfo Clone()
            {
                TotalRamColumn column = new TotalRamColumn();
                column.DisplayName = DisplayName;
                column.Size = Size;
                column.Visible = Visible;
                return column;
            }
        }

        [Serializable]
        public class ConnectionsColumn : GenericColumnInfo<ServerNode>
        {
            public ConnectionsColumn()
                : base(ElementProperties.SERVER_CONNECTIONS, 100)
            {
            }

            protected override string InnerCalculatePresentedString(ServerNode item)
            {
                return item.Connections.ToString();
            }

            public override ColumnInfo Clone()
            {
                ConnectionsColumn column = new ConnectionsColumn();
                column.DisplayName = DisplayName;
                column.Size = Size;
                column.Visible = Visible;
                return column;
            }
        }


        [Serializable]
        public class MaxConnectionsColumn : GenericColumnInfo<ServerNode>
        {
            public MaxConnectionsColumn()
                : base(ElementProperties.SERVER_MAX_CONNECTIONS, 100)
            {
            }

            protected override string InnerCalculatePresentedString(ServerNode item)
            {
                return item.MaxConnections.ToString();
            }

            public override ColumnInfo Clone()
            {
                MaxConnectionsColumn column = new MaxConnectionsColumn();
                column.DisplayName = DisplayName;
                column.Size = Size;
                column.Visible = Visible;
                return column;
            }
        }


        [Serializable]
        public class UptimeColumn : GenericColumnInfo<ServerNode>
        {
            public UptimeColumn()
                : base(ElementProperties.SERVER_UPTIME, 120)
            {
            }

            protected override string InnerCalculatePresentedString(ServerNode item)
            {
                // UpTime is read as seconds: 93784 seconds is 1 day, 2 hours, 3 minutes and 4
                // seconds, and displays as "01d 02:03", with the seconds dropped.
                TimeSpan timeSpan = TimeSpan.FromSeconds(item.UpTime);
                return String.Format("{0:00}d {1:00}:{2:00}",
                                     timeSpan.Days, timeSpan.Hours, timeSpan.Minutes);
            }

            public override ColumnInfo Clone()
            {
                UptimeColumn column = new UptimeColumn();
                column.DisplayName = DisplayName;
                column.Size = Size;
                return column;
            }
        }

        [Serializable]
        public class UseSslColumn : GenericColumnInfo<ServerNode>
        {
            public UseSslColumn()
                : base(ElementProperties.SERVER_USE_SSL)
            {
            }

            protected override string InnerCalculatePresentedString(ServerNode item)
            {
                // Shows the boolean's own text, "True" or "False".
                return item.UseSslTransport.ToString();
            }

            public override ColumnInfo Clone()
            {
                UseSslColumn column = new UseSslColumn();
                column.DisplayName = DisplayName;
                column.Size = Size;
                column.Visible = Visible;
                return column;
            }
        }

        [Serializable]
        public class PortColumn : GenericColumnInfo<ServerNode>
        {
            public PortColumn()
                : base(ElementProperties.SERVER_PORT, 100)
            {
            }

            protected override string InnerCalculatePresentedString(ServerNode item)
            {
                // The bind port is shown as its numeric text.
                return item.BindPort.ToString();
            }

            public override ColumnInfo Clone()
            {
                PortColumn column = new PortColumn();
                column.DisplayName = DisplayName;
                column.Size = Size;
                column.Visible = Visible;
                return column;
            }
        }

        [Serializable]
        public class CertSubColumn : GenericColumnInfo<ServerNode>
        {
            public CertSubColumn(bool visible)
                : base(ElementProperties.SERVER_CERTIFICATE_SUB, 150, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ServerNode item)
            {
                // The subject name is returned unchanged, including when it is null.
                return item.CertificateSubjectName;
            }

            public override ColumnInfo Clone()
            {
                CertSubColumn column = new CertSubColumn(Visible);
                column.DisplayName = DisplayName;
                column.Size = Size;
                column.Visible = Visible;
                return column;
            }
        }


        [Serializable]
        public class CertIssuerColumn : GenericColumnInfo<ServerNode>
        {
            public CertIssuerColumn(bool v)
                : base(ElementProperties.SERVER_CERTIFICATE_ISSUER, 150, v)
            {
            }

            protected override string InnerCalculatePresentedString(ServerNode item)
            {
                return item.CertificateIssuerName;
            }

            public override ColumnInfo Clone()
            {
                CertIssuerColumn column = new CertIssuerColumn(Visible);
                column.DisplayName = DisplayName;
                column.Size = Size;
                column.Visible = Visible;
                return column;
            }
        }


        /// <summary>
        /// The default column set, in its default display order. The two certificate columns are
        /// created hidden and every other column uses its constructor's visibility.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>
																{
																	new IdColumn(),
																	new UpColumn(),
																	new NameColumn(),
																	new UptimeColumn(),
																	new ConnectionsColumn(),
																	new MaxConnectionsColumn(),
																	new UseSslColumn(),
																	new PortColumn(),
																	new CertSubColumn(false),
																	new CertIssuerColumn(false),
																	new CpuColumn(),
																	new UsedMemoryColumn(),
																	new TotalRamColumn(),
                                    new VersionColumn()
																};

        /// <summary>
        ///   The method is used to set the default column used by the specific view.
        /// </summary>
        protected override IList<ColumnInfo> DefaultColumns
        {
            get { return defaultColumns; }
        }

        #region Commands

        /// <summary>
        /// The three action fields stay null when the user lacks configuration permission;
        /// OnSelectionChanged checks for that before touching them.
        /// </summary>
        private IClientAction configureAction;
        private IClientAction stopAction;
        private IClientAction startAction;

        public override IPresenter OnInitialize()
        {

            // Default sort is by server ID ascending, taken from the ID column's own sort
            // property.
            DefaultSortBy = new IdColumn().SortProperty;
            DefaultOrder = ElementsOrder.ASCENDING;

            base.OnInitialize();
            // The model fetches pages from the servers query of the management API for this view's
            // server. Rows are matched across refreshes by ID, through the comparer and extractor
            // that both use ServerNode.ID as a long key. The content comparer is bound to this
            // view.
            PagingModel<ServerNode, long> model = new PagingModel<ServerNode, long>(
              SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateServersQuery(),
              PageProperties,
              new ServerStatIdentityComparer(),
              new ServerStatContentComparer(this),
              new ServerStatIdentityExtractor(),
              new ReflectionObjectCopier<ServerNode>());

            // The presenter gets the view, the same API for this server, the model and a new
            // timer.
            ServerListPresenter presenter = new ServerListPresenter(this, SnapIn.ManagementApi(ViewEnvironment.ServerIP), model, new Timer());
            InitViewActions();
            return presenter;
        }

        private void InitViewActions()
        {
            // Permission is checked per server IP. Without ManageConfiguration no actions are
            // added, and all three action fields remain null.
            if (UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ManageConfiguration))
            {
                startAction = AddListViewItemContextMenuAction(ManagementStrings.StartServer(), OnStartAction);
                stopAction = AddListViewItemContextMenuAction(ManagementStrings.StopServer(), OnStopAction);
                // The Remove action is not kept in a field, so selection changes never disable it.
                AddListViewItemContextMenuAction(ManagementStrings.Remove(), OnRemoveAction);

                AddSelectionActionSeparator();


                // Configure is added both to the item context menu and to the toolbar.
                configureAction =
                    AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Configure() + "...",
                                                               OnConfigureAction, ToolbarIcon.Configure);
            }
        }

        protected override void OnSelectionChanged()
        {
            base.OnSelectionChanged();
            // With no permission the actions were never created, so there is nothing to enable or
            // disable.
            if (stopAction == null || startAction == null) return;
            // Both start and stop are cleared first, so an empty or mixed selection leaves them
            // disabled.
            stopAction.Enabled = false;
            startAction.Enabled = false;
            IList<ServerNode> snap = GetSelectedDomainObjects();
            int size = snap.Count;
            if (configureAction != null)
                configureAction.Enabled = size == 1;

            // Returning here on an empty selection keeps the snap[0] lookups below from failing.
            if (snap.Count == 0) return;
            // Every selected server is compared with the first one's status. For example, [Up, Up]
            // enables stop, [Down] enables start, and [Up, Down] or any version-mismatch selection
            // enables neither.
            bool allSameStatus = AllSameStatus(snap, snap[0].Up);

            if (allSameStatus && snap[0].Up == ServerNodeStatus.Up)
                stopAction.Enabled = true;

            if (allSameStatus && snap[0].Up == ServerNodeStatus.Down)
                startAction.Enabled = true;
        }

        #region Can Execute

        /// <summary>
        /// Returns true for an empty sequence; the caller returns early on an empty selection
        /// before calling this.
        /// </summary>
        private static bool AllSameStatus(IEnumerable<ServerNode> servers, ServerNodeStatus status)
        {
            foreach (ServerNode server in servers)
            {
                if (server.Up != status) return false;
            }
            return true;
        }

        #endregion

        #region CommandActions

        /// <summary>
        /// Raised with the single server to configure.
        /// </summary>
        public event Action<ServerNode> ConfigureAction;

        /// <summary>
        /// The bool is true for start and false for stop.
        /// </summary>
        public event Action<IList<ServerNode>, bool> StartStopAction;

        /// <summary>
        /// Raised with every selected server.
        /// </summary>
        public event Action<IList<ServerNode>> RemoveAction;

        private void OnConfigureAction()
        {
            // Takes the first selected node, which relies on configure being enabled only when
            // exactly one row is selected.
            if (ConfigureAction != null)
                ConfigureAction(GetSelectedDomainObjects()[0]);
        }

        private void OnStartAction()
        {
            // Start passes true, and stop below passes false, through the same event.
            if (StartStopAction != null)
                StartStopAction(GetSelectedDomainObjects(), true);
        }

        private void OnStopAction()
        {
            if (StartStopAction != null)
                StartStopAction(GetSelectedDomainObjects(), false);
        }

        private void OnRemoveAction()
        {
            // The whole current selection is passed on, without a status check.
            if (RemoveAction != null)
                RemoveAction(GetSelectedDomainObjects());
        }

        #endregion

        #endregion

        public IConfigureServerWindow CreateConfigureServerWindow(ServerNode node)
        {
            return ClientEnvironment.FormFactory.CreateConfigureServerWindow(node);
        }

        public void ShowActionErrorMessage(object action)
        {
            ShowActionErrorMessage(action, 1);
        }

        public bool ShowConfirmActionMessage(object action)
        {
            IList<ServerNode> snap = GetSelectedDomainObjects();
            // The confirmation is built from the first selected server's name and the number
            // selected, so it needs at least one row selected.
            return ShowConfirmActionMessage(action, snap[0].Server, snap.Count, null);
        }

        protected override String GetTypeName(bool isMultiple)
        {
            // Returns the singular or plural noun for the selected servers, chosen by isMultiple.
            return isMultiple ? "server services" : "server service";
        }

        #endregion


        /// <summary>
        /// Two nodes have the same identity when their IDs match. Two nulls count as equal, and a
        /// null never equals a non-null node.
        /// </summary>
        protected class ServerStatIdentityComparer : IIdentityComparer<ServerNode>
        {
            #region IIdentityComparer<ServerNode> Members

            public bool Equals(ServerNode x, ServerNode y)
            {
                if (ReferenceEquals(x, null) && ReferenceEquals(y, null)) return true;
                if (ReferenceEquals(x, null) || ReferenceEquals(y, null)) return false;
                return x.ID.Equals(y.ID);
            }

            public long GetHashCode(ServerNode obj)
            {
                // The long ID itself serves as the hash, matching the ID-based Equals above.
                return obj.ID;
            }

            #endregion
        }


        protected class ServerStatContentComparer : DefaultContentComparer<ServerNode>
        {
            public ServerStatContentComparer(IListView<ServerNode> view)
                : base(view)
            {
            }

            public override int GetHashCode(ServerNode obj)
            {
                // The hash comes from the ID, reduced to an int by long.GetHashCode.
                return obj.ID.GetHashCode();
            }
        }


        [Serializable]
        public class VersionColumn : GenericColumnInfo<ServerNode>
        {
            public VersionColumn() :
                base(ElementProperties.SERVER_VERSION)
            {

            }

            protected override string InnerCalculatePresentedString(ServerNode item)
            {
                // The version text is returned unchanged.
                return item.Version;
            }

            public override ColumnInfo Clone()
            {
                VersionColumn column = new VersionColumn();
                column.DisplayName = DisplayName;
                column.Size = Size;
                column.Visible = Visible;
                return column;
            }
        }


    }


    /// <summary>
    /// Gives each node's ID as the long key type that the view's PagingModel&lt;ServerNode,
    /// long&gt; is declared with.
    /// </summary>
    internal class ServerStatIdentityExtractor : IIdentityExtractor<ServerNode, long>
    {
        #region IIdentityExtractor<ServerNode,long> Members

        public long ExtractIdentity(ServerNode element)
        {
            return element.ID;
        }

        #endregion
    }
}

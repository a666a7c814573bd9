/*
 * Defines the gateway server list screen: column definitions that turn each GatewayServerNode into
 * text or an icon, the default column set, and the view wiring. OnInitialize sets the default sort
 * to ID descending. It then builds a PagingModel from the management API's gateway server query,
 * keyed by node ID, and hands it with a new timer to a GatewayServerListPresenter. Last, it adds
 * configure and remove actions if the user may manage configuration. Selection changes gate the
 * configure action, and the menu handlers raise the ConfigureAction and RemoveAction events with
 * the selected nodes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// List view over GatewayServerNode items that also implements IGatewayServerListView, the
    /// interface the presenter receives as its view argument in OnInitialize.
    /// </summary>
    public class GatewayServerListView : StandardListView<GatewayServerNode>, IGatewayServerListView
    {
        /// <summary>
        /// ID column, built on IDColumnInfo rather than GenericColumnInfo; OnInitialize reads the
        /// SortProperty of a fresh instance as the view's default sort key.
        /// </summary>
        [Serializable]
        public class IdColumn : IDColumnInfo<GatewayServerNode>
        {
            public IdColumn()
                : base(ElementProperties.GATEWAY_SERVER_ID)
            {
            }

            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                return item.ID.ToString();
            }

            /// <summary>
            /// Returns a new IdColumn carrying this column's DisplayName and Size.
            /// </summary>
            public override ColumnInfo Clone()
            {
                return new IdColumn
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class NameColumn : GenericColumnInfo<GatewayServerNode>
        {
            public NameColumn()
                : base(ElementProperties.GATEWAY_SERVER_NAME, 150)
            {
            }

            /// <summary>
            /// A null Server shows as an empty string instead of propagating null to the list.
            /// </summary>
            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                return item.Server ?? string.Empty;
            }

            /// <summary>
            /// Each column's Clone follows this pattern: build a fresh instance and copy
            /// DisplayName, Size and, here, Visible, so a copy keeps the current settings rather
            /// than constructor defaults.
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
        public class ConfigPortColumn : GenericColumnInfo<GatewayServerNode>
        {
            public ConfigPortColumn()
                : base(ElementProperties.GATEWAY_SERVER_CONFIG_PORT)
            {
            }

            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                // ConfigPort is rendered with its default ToString, with no separators or padding.
                return item.ConfigPort.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new ConfigPortColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        /// <summary>
        /// Status column presented as an icon: ColumnType is overridden to Icon, so
        /// CalculatePresentedIcon supplies the image while InnerCalculatePresentedString still
        /// gives a text form.
        /// </summary>
        [Serializable]
        public class UpColumn : GenericColumnInfo<GatewayServerNode>
        {
            public UpColumn()
                : base(ElementProperties.GATEWAY_SERVER_UP, 100)
            {
            }

            public override ColumnType ColumnType
            {
                get
                {
                    return ColumnType.Icon;
                }
            }

            /// <summary>
            /// The item arrives untyped and is cast to GatewayServerNode, so passing anything else
            /// throws InvalidCastException; Up false maps to the fail icon and true to the success
            /// icon.
            /// </summary>
            public override object CalculatePresentedIcon(object item)
            {
                var btriState = (GatewayServerNode)item;
                return !btriState.Up
                           ? IconsList.TRANSACTION_FAIL
                           : IconsList.TRANSACTION_SUCCESS;
            }

            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                // Text counterpart of the icon: the localized Down string when the node is not up,
                // Up otherwise.
                return !item.Up ? ManagementStrings.Down() : ManagementStrings.Up();
            }

            public override ColumnInfo Clone()
            {
                return new UpColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class UptimeColumn : GenericColumnInfo<GatewayServerNode>
        {
            public UptimeColumn()
                : base(ElementProperties.GATEWAY_SERVER_UPTIME, 120)
            {
            }

            /// <summary>
            /// UpTime is taken as seconds and split into days, hours and minutes; seconds are
            /// dropped. Example: 90061 seconds is 1 day 1 hour 1 minute 1 second and renders "01d
            /// 01:01". Days pad to two digits but are not capped, so 100 days prints "100d".
            /// </summary>
            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                var ts = TimeSpan.FromSeconds(item.UpTime);
                return string.Format("{0:00}d {1:00}:{2:00}", ts.Days, ts.Hours, ts.Minutes);
            }

            public override ColumnInfo Clone()
            {
                return new UptimeColumn
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        [Serializable]
        public class MirageServerColumn : GenericColumnInfo<GatewayServerNode>
        {
            public MirageServerColumn()
                : base(ElementProperties.GATEWAY_SERVER_MIRAGE_SERVER, 150)
            {
            }

            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                // A null MirageServer shows as an empty string.
                return item.MirageServer ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new MirageServerColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        /// <summary>
        /// Shows the node's Port under the GATEWAY_SERVER_PORT property key, next to the Mirage
        /// server column in the default set.
        /// </summary>
        [Serializable]
        public class MirageServerPortColumn : GenericColumnInfo<GatewayServerNode>
        {
            public MirageServerPortColumn()
                : base(ElementProperties.GATEWAY_SERVER_PORT, 150)
            {
            }

            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {

                return item.Port.ToString() ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new MirageServerPortColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class ConnectionsColumn : GenericColumnInfo<GatewayServerNode>
        {
            public ConnectionsColumn()
                : base(ElementProperties.GATEWAY_SERVER_CONNECTIONS, 100)
            {
            }

            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                // Connections is rendered with its default ToString.
                return item.Connections.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new ConnectionsColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class CpuColumn : GenericColumnInfo<GatewayServerNode>
        {
            public CpuColumn()
                : base(ElementProperties.GATEWAY_SERVER_CPU)
            {
            }

            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                // Appends a percent sign with no scaling, so a Cpu of 37 shows as "37%".
                return item.Cpu + "%";
            }

            public override ColumnInfo Clone()
            {
                return new CpuColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class UsedMemoryColumn : GenericColumnInfo<GatewayServerNode>
        {
            public UsedMemoryColumn()
                : base(ElementProperties.GATEWAY_SERVER_USED_MEMORY, 120)
            {
            }

            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                // No unit conversion happens; the stored UsedMemory is shown as-is with an " MB"
                // suffix, e.g. 2048 becomes "2048 MB".
                return item.UsedMemory + " MB";
            }

            public override ColumnInfo Clone()
            {
                return new UsedMemoryColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class TotalRamColumn : GenericColumnInfo<GatewayServerNode>
        {
            public TotalRamColumn()
                : base(ElementProperties.GATEWAY_SERVER_TOTAL_RAM, 120)
            {
            }

            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                // Same as UsedMemoryColumn: TotalRAM printed unchanged with " MB" appended.
                return item.TotalRAM + " MB";
            }

            public override ColumnInfo Clone()
            {
                return new TotalRamColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        /// <summary>
        /// Unlike most columns, this one takes its initial visibility as a constructor argument and
        /// forwards it to the base; the default column list passes false.
        /// </summary>
        [Serializable]
        public class CertSubColumn : GenericColumnInfo<GatewayServerNode>
        {
            public CertSubColumn(bool visible)
                : base(ElementProperties.GATEWAY_SERVER_CERTIFICATE_SUB, 150, visible)
            {
            }

            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                // The subject name is returned unchanged.
                return item.CertificateSubjectName;
            }

            public override ColumnInfo Clone()
            {
                // Visible is passed to the constructor and set again in the initializer, so the
                // copy's visibility matches the source.
                return new CertSubColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        /// <summary>
        /// Same shape as CertSubColumn, for the certificate issuer name.
        /// </summary>
        [Serializable]
        public class CertIssuerColumn : GenericColumnInfo<GatewayServerNode>
        {
            public CertIssuerColumn(bool v)
                : base(ElementProperties.GATEWAY_SERVER_CERTIFICATE_ISSUER, 150, v)
            {
            }

            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                return item.CertificateIssuerName;
            }

            public override ColumnInfo Clone()
            {
                return new CertIssuerColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class LDAPSColumn : GenericColumnInfo<GatewayServerNode>
        {
            public LDAPSColumn()
                : base(ElementProperties.GATEWAY_SERVER_LDAPS_ENABLED)
            {
            }

            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                // Maps the Ldaps flag to the localized Off or On string.
                return !item.Ldaps ? ManagementStrings.Off() : ManagementStrings.On();
            }

            public override ColumnInfo Clone()
            {
                return new LDAPSColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class LDAPServerColumn : GenericColumnInfo<GatewayServerNode>
        {
            public LDAPServerColumn()
                : base(ElementProperties.GATEWAY_SERVER_LDAPS_SERVER)
            {
            }

            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                // A null LdapServer shows as an empty string.
                return item.LdapServer != null ? item.LdapServer : string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new LDAPServerColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class LDAPUserColumn : GenericColumnInfo<GatewayServerNode>
        {
            public LDAPUserColumn()
                : base(ElementProperties.GATEWAY_SERVER_LDAPS_BIND_USER)
            {
            }

            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                // A null LdapUser shows as an empty string.
                return item.LdapUser != null ? item.LdapUser : string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new LDAPUserColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        [Serializable]
        public class TokenTimeColumn : GenericColumnInfo<GatewayServerNode>
        {
            public TokenTimeColumn()
                : base(ElementProperties.GATEWAY_SERVER_TOKEN_TIME)
            {
            }

            protected override string InnerCalculatePresentedString(GatewayServerNode item)
            {
                // TokenTime is treated as seconds; values beyond what TimeSpan can hold are
                // clamped, and the clamped value is written back onto the node itself before
                // formatting.
                var used = item.TokenTime;
                // The bounds are TimeSpan.MaxValue and MinValue expressed in total seconds,
                // compared against the long TokenTime as doubles.
                if (used > TimeSpan.MaxValue.TotalSeconds)
                {
                    item.TokenTime = (long)TimeSpan.MaxValue.TotalSeconds;
                }
                else if (used < TimeSpan.MinValue.TotalSeconds)
                {
                    item.TokenTime = (long)TimeSpan.MinValue.TotalSeconds;
                }
                // Same format as UptimeColumn: 3660 seconds gives "00d 01:01".
                var ts = TimeSpan.FromSeconds(item.TokenTime);
                return string.Format("{0:00}d {1:00}:{2:00}", ts.Days, ts.Hours, ts.Minutes);
            }

            public override ColumnInfo Clone()
            {
                return new TokenTimeColumn
                {
                    DisplayName = DisplayName,
                    Size = Size,
                    Visible = Visible
                };
            }
        }

        /// <summary>
        /// Starting column set for this view; every entry is a new instance per view object.
        /// CertSubColumn and CertIssuerColumn are built with false, so they begin hidden.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>
                                                                {
                                                                    new IdColumn(),
                                                                    new NameColumn(),
                                                                    new ConfigPortColumn(),
                                                                    new UpColumn(),
                                                                    new UptimeColumn(),
                                                                    new MirageServerColumn(),
                                                                    new MirageServerPortColumn(),
                                                                    new CpuColumn(),
                                                                    new UsedMemoryColumn(),
                                                                    new TotalRamColumn(),
                                                                    new ConnectionsColumn(),
                                                                    new CertSubColumn(false),
                                                                    new CertIssuerColumn(false),
                                                                    new LDAPSColumn(),
                                                                    new LDAPServerColumn(),
                                                                    new LDAPUserColumn(),
                                                                    new TokenTimeColumn()
                                                                };

        /// <summary>
        /// Supplies the base StandardListView with its default columns and returns the same list
        /// instance on every call.
        /// </summary>
        protected override IList<ColumnInfo> DefaultColumns
        {
            get
            {
                return defaultColumns;
            }
        }

        /// <summary>
        /// Assigned only when InitViewActions finds ManageConfiguration permission; it stays null
        /// otherwise, which is why OnSelectionChanged checks it before toggling.
        /// </summary>
        private IClientAction configureAction;

        public override IPresenter OnInitialize()
        {
            // The default sort and order are assigned before the base initialization runs, so they
            // are already set during that call.
            DefaultSortBy = new IdColumn().SortProperty;
            DefaultOrder = ElementsOrder.DESCENDING;

            base.OnInitialize();

            // The paging model pulls gateway servers through the query created for this
            // environment's server IP. It matches nodes across refreshes by ID through the
            // identity comparer and extractor, and copies them with a reflection-based copier.
            var pagedModel = new PagingModel<GatewayServerNode, long>(
                SnapIn.ManagementApi(((IManagementViewEnvironment)ViewEnvironment).ServerIP).CreateGatewayServersQuery(),
                this.PageProperties,
                new GatewayServerStatIdentityComparer(),
                new GatewayServerStatContentComparer(this),
                new GatewayServerStatIdentityExtractor(),
                new ReflectionObjectCopier<GatewayServerNode>());

            // The presenter gets this view, the same server's management API, the paging model and
            // a new Windows Forms timer.
            var p = new GatewayServerListPresenter(
                this,
                SnapIn.ManagementApi(((IManagementViewEnvironment)ViewEnvironment).ServerIP),
                pagedModel,
                new Timer());

            // Actions are added only after the presenter exists; the method then returns that
            // presenter to the caller.
            InitViewActions();

            return p;
        }

        private void InitViewActions()
        {
            // Users without ManageConfiguration permission on this server get neither the
            // configure nor the remove action.
            if (UserActionPermissions.ActionPermission(((IManagementViewEnvironment)ViewEnvironment).ServerIP, UserActions.ManageConfiguration))
            {
                // The label is the localized Configure string with "..." appended; the action goes
                // both to the item context menu and to the toolbar.
                configureAction = AddListViewItemContextMenuAndToolbarAction(string.Format("{0}...", ManagementStrings.Configure()), OnConfigureAction, ToolbarIcon.Configure);
                AddSelectionActionSeparator();
                // Remove is added to the context menu only, after a separator, and
                // OnSelectionChanged does not toggle it.
                AddListViewItemContextMenuAction(ManagementStrings
                                                     .Remove(), OnRemoveAction);
            }
        }

        /// <summary>
        /// After the base handling, configure is enabled only when exactly one node is selected;
        /// zero or several disable it.
        /// </summary>
        protected override void OnSelectionChanged()
        {
            base.OnSelectionChanged();

            var selected = GetSelectedDomainObjects();
            int size = selected.Count;
            if (configureAction != null)
            {
                configureAction.Enabled = size == 1;
            }
        }


        /// <summary>
        /// Raised with the single selected node when the user picks Configure.
        /// </summary>
        public event Action<GatewayServerNode> ConfigureAction;

        /// <summary>
        /// Raised with the full list of selected nodes when the user picks Remove.
        /// </summary>
        public event Action<IList<GatewayServerNode>> RemoveAction;

        private void OnConfigureAction()
        {
            if (ConfigureAction != null)
            {
                // Reads the first selected node; this relies on OnSelectionChanged enabling
                // configure only for a single selection. Nothing is raised when there is no
                // subscriber.
                ConfigureAction(GetSelectedDomainObjects()[0]);
            }
        }

        private void OnRemoveAction()
        {
            if (RemoveAction != null)
            {
                // Passes the whole selection, however many nodes it holds.
                RemoveAction(GetSelectedDomainObjects());
            }
        }

        /// <summary>
        /// Window creation goes through the client environment's form factory and is returned
        /// through the view interface.
        /// </summary>
        public IConfigureGatewayServerWindow CreateConfigureGatewayServerWindow(GatewayServerNode node)
        {
            return ClientEnvironment.FormFactory.CreateConfigureGatewayServerWindow(node);
        }

        public IGatewayWindow CreateGatewayWindow()
        {
            return ClientEnvironment.FormFactory.CreateGatewayWindow();
        }

        /// <summary>
        /// The argument order is reversed on the way through: message goes first and action second
        /// to the console's ShowErrorDialog.
        /// </summary>
        public void ShowErrorMessage(string action, string message)
        {
            ((IManagementConsole)SnapIn).ShowErrorDialog(message, action);
        }

        /// <summary>
        /// Builds the confirmation from the first selected node's Server name and the selection
        /// count; at least one node must be selected, since selected[0] is read unconditionally.
        /// </summary>
        public bool ShowConfirmActionMessage(object action)
        {
            var selected = GetSelectedDomainObjects();
            return ShowConfirmActionMessage(action, selected[0].Server, selected.Count);
        }

        protected override string GetTypeName(bool isMultiple)
        {
            // The noun the base class uses in messages: plural when isMultiple is true, singular
            // otherwise.
            return isMultiple ? "gateway server services" : "gateway server service";
        }

        /// <summary>
        /// Content comparer for the paging model: hashes by ID alone and leaves equality to the
        /// DefaultContentComparer base, which is built with this view.
        /// </summary>
        protected class GatewayServerStatContentComparer : DefaultContentComparer<GatewayServerNode>
        {
            public GatewayServerStatContentComparer(IListView<GatewayServerNode> view)
                : base(view)
            {
            }

            public override int GetHashCode(GatewayServerNode obj)
            {
                return obj.ID.GetHashCode();
            }
        }

        /// <summary>
        /// Identity comparer for the paging model: two nodes are the same item when their IDs are
        /// equal.
        /// </summary>
        protected class GatewayServerStatIdentityComparer : IIdentityComparer<GatewayServerNode>
        {
            public bool Equals(GatewayServerNode x, GatewayServerNode y)
            {
                // Two nulls count as equal and one null as unequal, so ID is only read when both
                // nodes exist.
                if (x == null && y == null)
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }
                return x.ID.Equals(y.ID);
            }

            /// <summary>
            /// The ID itself serves as the long hash, so nodes with equal IDs always hash alike.
            /// </summary>
            public long GetHashCode(GatewayServerNode obj)
            {
                return obj.ID;
            }
        }
    }

    /// <summary>
    /// Gives the paging model each node's ID as its long key, matching the PagingModel's second
    /// type argument.
    /// </summary>
    internal class GatewayServerStatIdentityExtractor : IIdentityExtractor<GatewayServerNode, long>
    {
        public long ExtractIdentity(GatewayServerNode element)
        {
            return element.ID;
        }
    }
}

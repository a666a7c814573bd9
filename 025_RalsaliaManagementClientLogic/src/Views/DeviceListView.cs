/*
 * Lists managed devices (ContainerInfo records) in a standard list view and turns row clicks and
 * context-menu choices into events that a presenter subscribes to. Derived views pass their column
 * set to the constructor and opt into actions by calling AddSysReportAction and
 * InitializePropertiesAction. Each raised event receives either the whole selection or its first
 * item, and nothing is raised when no one has subscribed. OnInitialize and Close attach and detach
 * one filter-refresh handler as a pair, and AfterRebuildView uses up a one-time selection request
 * left for this server. Nested serializable column classes each render one ContainerInfo property
 * as text, an icon, or both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.Resources;
using Ralsalia.Common.Resources.DisplayEnums;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;

namespace Ralsalia.Management.ClientLogic.Views
{
    /// <summary>
    /// Abstract, so a derived view decides which actions exist. The public events stay null until a
    /// presenter attaches, and every raise checks for null first, so an action nobody listens to
    /// does nothing when chosen.
    /// </summary>
    public abstract class DeviceListView : StandardListView<ContainerInfo>, IDeviceListView
    {
        /// <summary>
        /// Raised with the complete list of selected devices rather than only the first one.
        /// </summary>
        public event Action<IList<ContainerInfo>> SysReportAction;
        
        /// <summary>
        /// Holds the list reference handed to the constructor and returns it unchanged from
        /// DefaultColumns.
        /// </summary>
        private readonly IList<ColumnInfo> defaultColumns;
        /// <summary>
        /// Stays null until InitializePropertiesAction runs. OnSelectionChanged tests for null, so
        /// views that never add a Properties action skip the enable/disable step.
        /// </summary>
        private IClientAction propertyAction;
        
        protected DeviceListView(IList<ColumnInfo> defaultColumns)
        {
            this.defaultColumns = defaultColumns;
        }

        /// <summary>
        /// Runs base initialization and then subscribes RefreshFilterControlData on the filter
        /// editor. Close removes the same handler, so the two must stay paired or the editor would
        /// hold a second subscription or keep this view referenced.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            IPresenter presenter = base.OnInitialize();
            dataListControl.EditFiltersControl.RefreshFilterControlData += RefreshFilterControlData;
            return presenter;
        }

        /// <summary>
        /// Unsubscribes before base.Close, reversing the order used in OnInitialize.
        /// </summary>
        public override void Close()
        {
            dataListControl.EditFiltersControl.RefreshFilterControlData -= RefreshFilterControlData;
            base.Close();
        }

        /// <summary>
        /// Checks the SysReport permission for this view's server IP and adds the context-menu item
        /// only when it is granted. The return value tells the caller whether the item was added.
        /// ViewEnvironment must be an IManagementViewEnvironment, otherwise the cast throws
        /// InvalidCastException.
        /// </summary>
        protected bool AddSysReportAction()
        {
            if (UserActionPermissions.ActionPermission(((IManagementViewEnvironment)ViewEnvironment).ServerIP, UserActions.SysReport))
            {
            	// The menu label is the localized collect text with "..." appended.
            	AddListViewItemContextMenuAction(ManagementStrings.CollectSysReport() + "...", CollectionSysReportAction);
            	return true;
            }
            return false;
        }

        /// <summary>
        /// Passes the current selection list to SysReportAction subscribers and does nothing when
        /// there are none.
        /// </summary>
        private void CollectionSysReportAction()
        {
            if (SysReportAction != null)
            {
                SysReportAction(GetSelectedDomainObjects());
            }
        }
        
        /// <summary>
        /// Raised with a single device, either from a row's default action or from the Properties
        /// menu/toolbar action.
        /// </summary>
        public event Action<ContainerInfo> PropertiesAction;

        /// <summary>
        /// Raised by OnGoToCVDAction with the first selected device.
        /// </summary>
        public event Action<ContainerInfo> GoToCvdAction;

        /// <summary>
        /// The base list's default action on a row opens properties for exactly that row, however
        /// many other rows are selected.
        /// </summary>
        protected override void RowDefaultAction(ContainerInfo item)
        {
            if (PropertiesAction != null)
            {
                PropertiesAction(item);
            }
        }
        
        /// <summary>
        /// Supplies the constructor's column list to the base list view.
        /// </summary>
        protected override IList<ColumnInfo> DefaultColumns
        {
            get { return defaultColumns; }
        }

        #region Implementation of IDeviceListView

        /// <summary>
        /// The caption and message arguments arrive in the order (caption, message), but the
        /// console call receives them as (message, caption).
        /// </summary>
        public bool ShowConfirmActionMessage(string caption, string message)
        {
            return ((IManagementConsole)SnapIn).ShowConfirmActionMessage(message, caption);
        }

        /// <summary>
        /// Builds the confirmation from the first selected device's ContainerId text and the total
        /// selection count, and passes null as the last argument. It relies on at least one row
        /// being selected, because containers[0] is read unconditionally.
        /// </summary>
        public bool ShowConfirmActionMessage(object action)
        {
            IList<ContainerInfo> containers = GetSelectedDomainObjects();

            return ShowConfirmActionMessage(action, containers[0].ContainerId.ToString(), containers.Count, null);
        }

        /// <summary>
        /// Uses only the first selected device even when several are selected. The selection is
        /// read only when a subscriber exists.
        /// </summary>
        protected void OnGoToCVDAction()
        {
            if (GoToCvdAction != null)
            {
                var items = GetSelectedDomainObjects();
                GoToCvdAction(items[0]);
            }
        }

        #endregion

        /// <summary>
        /// The separator is added first so that Properties follows a divider. The action goes into
        /// both the context menu and the toolbar and starts disabled. OnSelectionChanged enables it
        /// later. Calling this twice would add a second action, and only the last one would be
        /// tracked in propertyAction.
        /// </summary>
        protected void InitializePropertiesAction()
        {
            Action propertiesAction = OnPropertiesAction;
            AddSelectionActionSeparator();
            propertyAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Properties(), propertiesAction,
                                                                        ToolbarIcon.Props);
            propertyAction.Enabled = false;
        }

        /// <summary>
        /// Properties is enabled only for a single selection. With 0 rows it is disabled, with 1 it
        /// is enabled, and with 3 it is disabled again. The base handler runs after this update.
        /// </summary>
        protected override void OnSelectionChanged()
        {
            if (propertyAction != null)
            {
                propertyAction.Enabled = GetSelectedDomainObjects().Count == 1;
            }
            base.OnSelectionChanged();
        }

        /// <summary>
        /// Reads the first selected device. Because the action is enabled only when exactly one row
        /// is selected, items[0] is that row.
        /// </summary>
        private void OnPropertiesAction()
        {
            if (PropertiesAction != null)
            {
                var items = GetSelectedDomainObjects();
                PropertiesAction(items[0]);
            }
        }

        /// <summary>
        /// After the base rebuild, fetches the pending view request for this server. If the request
        /// names a container, that device is selected and the field is cleared, so later rebuilds
        /// do not select it again.
        /// </summary>
        public override void AfterRebuildView()
        {
            base.AfterRebuildView();
            IViewRequest containerInfo = SnapIn.GetViewRequestArgs(((IManagementViewEnvironment)ViewEnvironment).ServerIP);
            if (containerInfo.ContainerInfo != null)
            {
                SetSelectedDevice(containerInfo.ContainerInfo);
                containerInfo.ContainerInfo = null;
            }
        }

        /// <summary>
        /// Always throws NotSupportedException, so no query object comes from this view.
        /// </summary>
        public global::Management.ClientCommon.Domain.IDomainQuery<ContainerInfo, ContainerId> GetContainerQuery()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Matching is decided by the identity comparer rather than by reference, so a
        /// ContainerInfo taken from a view request selects the row with the same identity even
        /// though it is a different instance.
        /// </summary>
        private void SetSelectedDevice(ContainerInfo item)
        {
            dataListControl.SetSelected(item, new ContainerInfoIdentityComparer());
        }
        
        /// <summary>
        /// Returns fixed English nouns, singular or plural by the flag, rather than localized
        /// strings.
        /// </summary>
        protected override string GetTypeName(bool isMultiple)
        {
            return isMultiple ? "devices" : "device";
        }

        /// <summary>
        /// An icon column for connection state that filters on the connection-state property. No
        /// width argument is given, so the base class's width applies.
        /// </summary>
        [Serializable]
        public class ConnectedColumn : GenericColumnInfo<ContainerInfo>
        {
            public ConnectedColumn(bool visible)
                : base(ElementProperties.CONTAINER_CONNECTION_STATE, visible)
            {
                DisplayIcon = IconsList.CVD_CONNECTION_STATE;
            }

            /// <summary>
            /// The filter editor offers only the connection-state property for this column.
            /// </summary>
            private readonly ElementProperties[] filterProperties = new[]
                                                                        {
                                                                            ElementProperties.CONTAINER_CONNECTION_STATE
                                                                        };

            public override ElementProperties[] FilterProperties
            {
                get { return filterProperties; }
            }

            /// <summary>
            /// Two inputs choose among four icons: the connection check and whether State is
            /// nonzero, which selects the suspended variant. Attributes=Connected with State=0
            /// gives CVD_CONNECTED. Attributes=Connected with State=2 gives
            /// CVD_CONNECTED_SUSPENDED. Any other Attributes value with State=0 gives
            /// CVD_DISCONNECTED.
            /// </summary>
            public override object CalculatePresentedIcon(object item)
            {
                var i = (ContainerInfo)item;
                // The raw Attributes value is cast to ContainerState, and only Connected gets
                // the connected icons. Every other state, including values the enum does not name,
                // falls through to the disconnected icons.
                if (((ContainerState)(int)i.Attributes).Equals(ContainerState.Connected))
                {
                    return i.State != 0 ? IconsList.CVD_CONNECTED_SUSPENDED : IconsList.CVD_CONNECTED;
                }
                return i.State != 0 ? IconsList.CVD_DISCONNECTED_SUSPENDED : IconsList.CVD_DISCONNECTED;
            }

            public override ColumnType ColumnType
            {
                get { return ColumnType.Icon; }
            }

            /// <summary>
            /// The text is the enum member name from Enum.ToString, so a value the enum does not
            /// name prints as its number. A nonzero State appends a space and the localized
            /// suspended word.
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                var containerStateStr = ((ContainerState)(int)containerInfo.Attributes).ToString();
                if (containerInfo.State != 0)
                {
                    containerStateStr += " " + ManagementStrings.suspended();
                }

                return containerStateStr;
            }

            /// <summary>
            /// The constructor restores Visible and DisplayIcon, and the initializer copies
            /// DisplayName and Size. Every other column's Clone follows the same pattern.
            /// </summary>
            public override ColumnInfo Clone()
            {
                return new ConnectedColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Shows when the device connected, in a column 120 wide.
        /// </summary>
        [Serializable]
        public class ConnectedTimeColumn : GenericColumnInfo<ContainerInfo>
        {
            public ConnectedTimeColumn(bool visible)
                : base(ElementProperties.CONTAINER_CONNECT_TIME, 120, visible)
            {
            }

            /// <summary>
            /// DateTime.MinValue is treated as "never connected" and shows as empty. Any other
            /// value is converted with ToLocalTime, which leaves a Local-kind value as it is and
            /// treats an Unspecified kind as UTC, and then formatted in the current culture.
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                var date = containerInfo.ConnectTime;
                return date.Equals(DateTime.MinValue) ? String.Empty : containerInfo.ConnectTime.ToLocalTime().ToString();
            }

            public override ColumnInfo Clone()
            {
                return new ConnectedTimeColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Shows the machine GUID in a wide column (250).
        /// </summary>
        [Serializable]
        public class GuidColumn : GenericColumnInfo<ContainerInfo>
        {
            public GuidColumn(bool visible)
                : base(ElementProperties.CONTAINER_GUID, 250, visible)
            {
            }

            /// <summary>
            /// Read through the IContainerIdentifier interface. A null GUID becomes an empty
            /// string.
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return ((IContainerIdentifier)containerInfo).MachineGUID ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new GuidColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Shows the machine unique id in a column 250 wide.
        /// </summary>
        [Serializable]
        public class AgnColumn : GenericColumnInfo<ContainerInfo>
        {
            public AgnColumn(bool visible)
                : base(ElementProperties.CONTAINER_AGN, 250, visible)
            {
            }

            /// <summary>
            /// Read through IContainerIdentifier, with null turned into an empty string.
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return ((IContainerIdentifier)containerInfo).MachineUniqueId ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new AgnColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Shows MachineHAL, with null shown as empty.
        /// </summary>
        [Serializable]
        public class HALColumn : GenericColumnInfo<ContainerInfo>
        {
            public HALColumn(bool visible)
                : base(ElementProperties.CONTAINER_HAL, 120, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return containerInfo.MachineHAL ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new HALColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Derives from IDColumnInfo, whose constructor takes no visibility flag, so Clone copies
        /// Visible in its initializer instead.
        /// </summary>
        [Serializable]
        public class IdColumn : IDColumnInfo<ContainerInfo>
        {
            public IdColumn()
                : base(ElementProperties.CONTAINER_ID)
            {
            }

            /// <summary>
            /// Text comes from the ContainerId's own ToString.
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo item)
            {
                return item.ContainerId.ToString();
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
        /// Shows MachineModelName, with null shown as empty.
        /// </summary>
        [Serializable]
        public class ModelNameColumn : GenericColumnInfo<ContainerInfo>
        {
            public ModelNameColumn(bool visible)
                : base(ElementProperties.CONTAINER_MODEL, 120, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return (containerInfo.MachineModelName ?? String.Empty);
            }

            public override ColumnInfo Clone()
            {
                return new ModelNameColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Shows MachineName in a column 130 wide, with null shown as empty.
        /// </summary>
        [Serializable]
        public class NameColumn : GenericColumnInfo<ContainerInfo>
        {
            public NameColumn(bool visible)
                : base(ElementProperties.CONTAINER_MACHINE_NAME, 130, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return containerInfo.MachineName ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new NameColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Sorts by the BIOS property and displays MachineBIOS read through IContainerIdentifier,
        /// in the widest column here (300).
        /// </summary>
        [Serializable]
        public class SerialNumberColumn : GenericColumnInfo<ContainerInfo>
        {
            public SerialNumberColumn(bool visible)
                : base(ElementProperties.CONTAINER_BIOS, 300, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return ((IContainerIdentifier)containerInfo).MachineBIOS ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new SerialNumberColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Shows ProductVersion at the base width, with null shown as empty.
        /// </summary>
        [Serializable]
        public class BuildVersionColumn : GenericColumnInfo<ContainerInfo>
        {
            public BuildVersionColumn(bool visible)
                : base(ElementProperties.CONTAINER_BUILD, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return containerInfo.ProductVersion ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new BuildVersionColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Shows Username, with null shown as empty.
        /// </summary>
        [Serializable]
        public class UserNameColumn : GenericColumnInfo<ContainerInfo>
        {
            public UserNameColumn(bool visible)
                : base(ElementProperties.CONTAINER_USERNAME, 160, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return containerInfo.Username ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new UserNameColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Text comes from ManagementStrings.GatewayEnabled applied to IsExternal, so the flag
        /// becomes a localized phrase.
        /// </summary>
        [Serializable]
        public class ExternalStateColumn : GenericColumnInfo<ContainerInfo>
        {
            public ExternalStateColumn(bool visible)
                : base(ElementProperties.CONTAINER_EXTERNAL_STATE, 160, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return ManagementStrings.GatewayEnabled(containerInfo.IsExternal);
            }

            public override ColumnInfo Clone()
            {
                return new ExternalStateColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Shows MachineVendorName, with null shown as empty.
        /// </summary>
        [Serializable]
        public class VendorColumn : GenericColumnInfo<ContainerInfo>
        {
            public VendorColumn(bool visible)
                : base(ElementProperties.CONTAINER_VENDOR, 120, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return containerInfo.MachineVendorName ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new VendorColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Turns the integer OsVersion into text through a display enum.
        /// </summary>
        [Serializable]
        public class OsColumn : GenericColumnInfo<ContainerInfo>
        {
            public OsColumn(bool visible)
                : base(ElementProperties.CONTAINER_OS_VERSION, 120, visible)
            {
            }

            /// <summary>
            /// Each instance, clones included, gets its own OSVersionStringEnum from this
            /// initializer instead of sharing one.
            /// </summary>
            private IDisplayEnum<int> displayEnum = new OSVersionStringEnum();

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return displayEnum.ToString(containerInfo.OsVersion);
            }

            public override ColumnInfo Clone()
            {
                return new OsColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }

            /// <summary>
            /// Replaces the display enum with a new instance, so any mapping state it builds when
            /// constructed is rebuilt.
            /// </summary>
            public override void Refresh()
            {
                displayEnum = new OSVersionStringEnum();
            }
        }

        /// <summary>
        /// Shows OsLicenseType at the base width, with null shown as empty.
        /// </summary>
        [Serializable]
        public class OsLicenseColumn : GenericColumnInfo<ContainerInfo>
        {
            public OsLicenseColumn(bool v)
                : base(ElementProperties.CONTAINER_OS_LIC_TYPE, v)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return containerInfo.OsLicenseType ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new OsLicenseColumn(Visible)
                {
                    Visible = Visible,
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// LaptopColumnHelper turns the Laptop value into its laptop/desktop text.
        /// </summary>
        [Serializable]
        public class LaptopColumn : GenericColumnInfo<ContainerInfo>
        {
            public LaptopColumn(bool visible)
                : base(ElementProperties.CONTAINER_LAPTOP, 120, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return LaptopColumnHelper.GetLaptopDesktopString(containerInfo.Laptop);
            }

            public override ColumnInfo Clone()
            {
                return new LaptopColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Shows MachineVersion in a column 100 wide.
        /// </summary>
        [Serializable]
        public class VersionColumn : GenericColumnInfo<ContainerInfo>
        {
            public VersionColumn(bool visible)
                : base(ElementProperties.CONTAINER_VERSION, 100, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return containerInfo.MachineVersion ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new VersionColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// A narrow (25) icon column with a header icon. It has three states, read from Proxy and
        /// then ProxyPause.
        /// </summary>
        [Serializable]
        public class ProxyColumn : GenericColumnInfo<ContainerInfo>
        {
            public ProxyColumn(bool visible)
                : base(ElementProperties.CONTAINER_PROXY, 25, visible)
            {
                DisplayIcon = IconsList.PROXY_HEADER;
            }

            /// <summary>
            /// ProxyPause is read only when Proxy is true. Proxy=false gives the disabled text
            /// whatever the pause flag says, and Proxy=true with ProxyPause=true gives the paused
            /// text.
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                if (containerInfo.Proxy)
                {
                    if (containerInfo.ProxyPause)
                    {
                        return ManagementStrings.ProxyStatePaused();
                    }

                    return ManagementStrings.ProxyStateEnabled();
                }

                return ManagementStrings.ProxyStateDisabled();
            }

            public override ColumnInfo Clone()
            {
                return new ProxyColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }

            public override ColumnType ColumnType
            {
                get { return ColumnType.Icon; }
            }

            /// <summary>
            /// When the proxy is off, the column shows no icon (null) but still has the disabled
            /// text. When it is on, the pause flag chooses between the pause and enabled icons.
            /// </summary>
            public override object CalculatePresentedIcon(object item)
            {
                var i = (ContainerInfo)item;
                if (!i.Proxy)
                {
                    return null;
                }

                return !i.ProxyPause ? IconsList.PROXY_ENABLED : IconsList.PROXY_PAUSE;
            }
        }

        /// <summary>
        /// Shows the server name. Filtering covers four server-related properties, but quick search
        /// uses only the server name.
        /// </summary>
        [Serializable]
        public class ServerColumn : GenericColumnInfo<ContainerInfo>
        {
            public ServerColumn(bool visible)
                : base(ElementProperties.CONTAINER_SERVER, 120, visible)
            {
            }
        	
            private readonly ElementProperties[] filterProperties = new[]
                                                                       {
                                                                           ElementProperties.CONTAINER_SERVER,
                                                                           ElementProperties.SERVER_ID,
                                                                           ElementProperties.SERVER_PORT,
                                                                           ElementProperties.SERVER_USE_SSL,
                                                                       };
            
            private readonly ElementProperties[] quickSearchProperties = new[]
                                                                            {
                                                                                ElementProperties.CONTAINER_SERVER,
                                                                            };

            public override ElementProperties[] FilterProperties
            {
                get { return filterProperties; }
            }

            public override ElementProperties[] QuickSearchProperties
            {
                get { return quickSearchProperties; }
            }

            /// <summary>
            /// Returns Server directly, without the null-to-empty step the other text columns use.
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return containerInfo.Server;
            }

            public override ColumnInfo Clone()
            {
                return new ServerColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Shows IdentifyingNumber at the base width, with null shown as empty.
        /// </summary>
        [Serializable]
        public class IdentifyingColumn : GenericColumnInfo<ContainerInfo>
        {
            public IdentifyingColumn(bool visible)
                : base(ElementProperties.CONTAINER_IDENTIFYING_NUM, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return containerInfo.IdentifyingNumber ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new IdentifyingColumn(Visible)
                {
                    Visible = Visible,
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Shows BiosCaption, with null shown as empty.
        /// </summary>
        [Serializable]
        public class BiosCapColumn : GenericColumnInfo<ContainerInfo>
        {
            public BiosCapColumn(bool v)
                : base(ElementProperties.CONTAINER_BIOS_CAP, v)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return containerInfo.BiosCaption ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new BiosCapColumn(Visible)
                {
                    Visible = Visible,
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Shows BiosDescription, with null shown as empty.
        /// </summary>
        [Serializable]
        public class BiosDescColumn : GenericColumnInfo<ContainerInfo>
        {
            public BiosDescColumn(bool v)
                : base(ElementProperties.CONTAINER_BIOS_DESC, v)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return containerInfo.BiosDescription ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new BiosDescColumn(Visible)
                {
                    Visible = Visible,
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Shows BiosManufacturer, with null shown as empty.
        /// </summary>
        [Serializable]
        public class BiosManColumn : GenericColumnInfo<ContainerInfo>
        {
            public BiosManColumn(bool v)
                : base(ElementProperties.CONTAINER_BIOS_MAN, v)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return containerInfo.BiosManufacturer ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new BiosManColumn(Visible)
                {
                    Visible = Visible,
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Shows BiosName, with null shown as empty.
        /// </summary>
        [Serializable]
        public class BiosNameColumn : GenericColumnInfo<ContainerInfo>
        {
            public BiosNameColumn(bool v)
                : base(ElementProperties.CONTAINER_BIOS_NAME, v)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return containerInfo.BiosName ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new BiosNameColumn(Visible)
                {
                    Visible = Visible,
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// Shows BiosVersion, with null shown as empty.
        /// </summary>
        [Serializable]
        public class BiosVerColumn : GenericColumnInfo<ContainerInfo>
        {
            public BiosVerColumn(bool v)
                : base(ElementProperties.CONTAINER_BIOS_VER, v)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return containerInfo.BiosVersion ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new BiosVerColumn(Visible)
                {
                    Visible = Visible,
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }
        
        /// <summary>
        /// Shows BranchReflectorName in a column 100 wide, with null shown as empty.
        /// </summary>
        [Serializable]
        public class BRColumn : GenericColumnInfo<ContainerInfo>
        {
            public BRColumn(bool visible)
                : base(ElementProperties.CONTAINER_BRANCH_REFLECTOR_NAME, 100, visible)
            {
            }

            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                return containerInfo.BranchReflectorName ?? String.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new BRColumn(Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }

        /// <summary>
        /// The sort property comes from the caller, so one class can back several time columns over
        /// the same OperationTime field.
        /// </summary>
        [Serializable]
        public class OperationTimeColumn : GenericColumnInfo<ContainerInfo>
        {
            public OperationTimeColumn(ElementProperties sortProperty, bool visible) : base(sortProperty, 120, visible)
            {
            }

            /// <summary>
            /// Same rule as the connect-time column: MinValue shows as empty, and any other value
            /// is converted to local time and formatted.
            /// </summary>
            protected override string InnerCalculatePresentedString(ContainerInfo containerInfo)
            {
                var date = containerInfo.OperationTime;
                return date.Equals(DateTime.MinValue) ? String.Empty : containerInfo.OperationTime.ToLocalTime().ToString();
            }

            /// <summary>
            /// Passes SortProperty back into the constructor so the clone sorts by the same
            /// property as the original.
            /// </summary>
            public override ColumnInfo Clone()
            {
                return new OperationTimeColumn(SortProperty, Visible)
                {
                    DisplayName = DisplayName,
                    Size = Size
                };
            }
        }
    }
}

/*
 * Shows driver records in a sortable list and turns user actions on that list into events that an
 * outside listener handles. Before the base list starts up, the default order is set to newest
 * import first. InitializeActions adds the Properties, Enable and Disable actions, and each
 * selection change switches them on or off to match the selected rows. The nested column classes
 * turn each DriverInfo into cell text and copy themselves through Clone, while the nested
 * comparers and the identity extractor all key drivers by DriverId.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
    public class BaseDriverListView : StandardListView<DriverInfo>, IBaseDriverListView
    {
        /// <summary>
        /// These fields are assigned only in InitializeActions and stay null until it runs, which
        /// is why OnSelectionChanged checks showAction for null.
        /// </summary>
        private IClientAction showAction, enableDriverAction, disableDriverAction;
        
        public event Action ImportAction;
        public event Action<DriverInfo> OnShowDriverProperties;
        public event Action<IList<DriverInfo>, bool> EnableAction;

        /// <summary>
        /// The sort defaults are assigned before base.OnInitialize is called, so they are already
        /// set when the base initialization runs.
        /// </summary>
        public override IPresenter OnInitialize()
        {
            // A temporary ImportDateColumn is created only to read its SortProperty, so the
            // default sort key always matches the sort key of the import date column.
            DefaultSortBy = new ImportDateColumn().SortProperty;
            DefaultOrder = ElementsOrder.DESCENDING;
            return base.OnInitialize();
        }

        /// <summary>
        /// Reads index 0 of the selection, so at least one item must be selected. The Properties
        /// action is enabled only when exactly one item is selected.
        /// </summary>
        private void OnShowPropertiesAction()
        {
            InvokeOnShowDriverProperties(GetSelectedDomainObjects()[0]);
        }

        protected override void OnSelectionChanged()
        {
	        base.OnSelectionChanged();

            // The selection is fetched once and shared by all three enablement checks below.
            var selected = GetSelectedDomainObjects();

		    if (showAction != null)
			    showAction.Enabled = selected.Count == 1;

            // The predicates choose the drivers that matter for each action: drivers that are
            // currently disabled for Enable, and drivers that are currently enabled for Disable.
            GetAllActionEnabled(enableDriverAction, selected, driver=>!driver.Enabled);
            GetAllActionEnabled(disableDriverAction, selected, driver => driver.Enabled);
        }

        /// <summary>
        /// Returns the singular or plural label for drivers, depending on isMultiple.
        /// </summary>
        protected override string GetTypeName(bool isMultiple)
        {
            return !isMultiple
			    ? ManagementStrings.Driver()
			    : ManagementStrings.Drivers();
        }

        /// <summary>
        /// The default row action raises the same event as the Properties action, so both open the
        /// properties of a driver in the same way.
        /// </summary>
        protected override void RowDefaultAction(DriverInfo item)
        {
            InvokeOnShowDriverProperties(item);
        }

        /// <summary>
        /// A new list is built on every read. Its order is the column order. The Id and class GUID
        /// columns are created hidden and the Enabled column visible, while the other columns use
        /// their base defaults.
        /// </summary>
        protected override IList<ColumnInfo> DefaultColumns
        {
            get
            {
                return new List<ColumnInfo>
                       {
                           new IdColumn(false),
                           new ImportDateColumn(),
                           new ProviderColumn(),
                           new ClassNameColumn(),
                           new InfNameColumn(),
                           new VersionColumn(),
                           new DateColumn(),
                           new ClassGuidColumn(false),
                           new PlatformColumn(),
                           new BootColumn(),
						   new EnabledColumn(true)
                       };
            }
        }

        /// <summary>
        /// Raises ImportAction when something has subscribed to it, and does nothing otherwise.
        /// </summary>
        protected void OnImportAction()
        {
            if (ImportAction != null)
                ImportAction();
        }

        /// <summary>
        /// Properties is added to both the row context menu and the toolbar, but Enable and Disable
        /// go only to the context menu. Each lambda fixes the flag that its action passes on.
        /// </summary>
        protected virtual void InitializeActions()
        {
            showAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.Properties(),
                                                                    OnShowPropertiesAction,
                                                                    ToolbarIcon.Props);
            enableDriverAction = AddListViewItemContextMenuAction(ManagementStrings.EnableDriver(),
                                                                 () => OnEnableAction(true));
            disableDriverAction = AddListViewItemContextMenuAction(ManagementStrings.DisableDriver(),
                                                                 () => OnEnableAction(false));
        }

        /// <summary>
        /// Passes the whole current selection together with the target state, and does nothing when
        /// no listener is attached.
        /// </summary>
        private void OnEnableAction(bool enabled)
        {
            if(EnableAction != null)
                EnableAction(GetSelectedDomainObjects(), enabled);
        }

        /// <summary>
        /// The hash comes only from DriverId, so drivers with the same DriverId hash alike whatever
        /// their other fields hold. Equality itself comes from the base comparer.
        /// </summary>
        public class DriverInfoContentComparer : DefaultContentComparer<DriverInfo>
        {
            public DriverInfoContentComparer(IListView<DriverInfo> view): base(view)
            {
            }

            public override int GetHashCode(DriverInfo obj)
            {
                return obj.DriverId.GetHashCode();
            }
        }

        /// <summary>
        /// Two nulls count as equal and a single null as unequal. GetHashCode has no null check, so
        /// it needs a non-null driver, and it returns DriverId.Id as the long hash.
        /// </summary>
        public class DriverInfoIdentityComparer : IIdentityComparer<DriverInfo>
        {
            public bool Equals(DriverInfo x, DriverInfo y)
            {
                if (x == null && y == null)
                    return true;
                if (x == null || y == null)
                    return false;
                return x.DriverId.Equals(y.DriverId);
            }

            public long GetHashCode(DriverInfo obj)
            {
                return obj.DriverId.Id;
            }
        }

        /// <summary>
        /// The Id column takes its visibility from the caller. In DefaultColumns it is created
        /// hidden.
        /// </summary>
        [Serializable]
        public class IdColumn : IDColumnInfo<DriverInfo>
        {
            public IdColumn(bool visible) : base(ElementProperties.DRIVER_ID, visible)
            {
            }

            protected override string InnerCalculatePresentedString(DriverInfo item)
            {
                return item.DriverId.ToString();
            }

            /// <summary>
            /// Visible goes to the constructor and is also set again in the initializer, along with
            /// the display name and size, so the copy keeps the user's layout.
            /// </summary>
            public override ColumnInfo Clone()
            {
                return new IdColumn(Visible){DisplayName = DisplayName, Size = Size, Visible = Visible};
            }
        }

        [Serializable]
        public class ClassNameColumn : GenericColumnInfo<DriverInfo>
        {
            public ClassNameColumn() : base(ElementProperties.DRIVER_CLASS_NAME, 120)
            {
            }

            protected override string InnerCalculatePresentedString(DriverInfo item)
            {
                // A null class name is shown as an empty cell.
                return item.ClassName ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new ClassNameColumn(){DisplayName = DisplayName, Size = Size, Visible = Visible};
            }
        }

        [Serializable]
        public class InfNameColumn : GenericColumnInfo<DriverInfo>
        {
            public InfNameColumn() : base(ElementProperties.DRIVER_INF_NAME, 120)
            {
            }

            protected override string InnerCalculatePresentedString(DriverInfo item)
            {
                // InfFileName is returned as it is, so a null value reaches the caller as null and
                // is not turned into an empty string.
                return item.InfFileName;
            }

            public override ColumnInfo Clone()
            {
                return new InfNameColumn(){DisplayName = DisplayName, Size = Size, Visible = Visible};
            }
        }

        [Serializable]
        public class ClassGuidColumn : GenericColumnInfo<DriverInfo>
        {
            public ClassGuidColumn(bool visible) : base(ElementProperties.DRIVER_CLASS_GUID, visible)
            {
            }

            protected override string InnerCalculatePresentedString(DriverInfo item)
            {
                return item.ClassGuid ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new ClassGuidColumn(Visible){DisplayName = DisplayName, Size = Size, Visible = Visible};
            }
        }

        [Serializable]
        public class BootColumn : GenericColumnInfo<DriverInfo>
        {
            public BootColumn() : base(ElementProperties.DRIVER_BOOT)
            {
            }

            protected override string InnerCalculatePresentedString(DriverInfo item)
            {
                // Uses the standard bool text, so the cell shows True or False.
                return item.BootCritical.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new BootColumn(){DisplayName = DisplayName, Size = Size, Visible = Visible};
            }
        }

        [Serializable]
        public class ProviderColumn : GenericColumnInfo<DriverInfo>
        {
            public ProviderColumn() : base(ElementProperties.DRIVER_PROVIDER, 120)
            {
            }

            protected override string InnerCalculatePresentedString(DriverInfo item)
            {
                return item.Provider ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new ProviderColumn(){DisplayName = DisplayName, Size = Size, Visible = Visible};
            }
        }

        [Serializable]
        public class VersionColumn : GenericColumnInfo<DriverInfo>
        {
            public VersionColumn() : base(ElementProperties.DRIVER_VERSION, 120)
            {
            }

            protected override string InnerCalculatePresentedString(DriverInfo item)
            {
                return item.Version ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new VersionColumn(){DisplayName = DisplayName, Size = Size, Visible = Visible};
            }
        }

        [Serializable]
        public class PlatformColumn : GenericColumnInfo<DriverInfo>
        {
            /// <summary>
            /// Filtering and quick search on this column both look at the platform and version
            /// properties, not just the platforms property. Each instance holds its own arrays.
            /// </summary>
            private readonly ElementProperties[] filterProperties = { ElementProperties.DRIVER_PLATFORMS, ElementProperties.DRIVER_VERSION };
            private readonly ElementProperties[] quickSearchProperties = { ElementProperties.DRIVER_PLATFORMS, ElementProperties.DRIVER_VERSION };

            public override ElementProperties[] FilterProperties
            {
                get { return filterProperties; }
            }

            public override ElementProperties[] QuickSearchProperties
            {
                get { return quickSearchProperties; }
            }

            public PlatformColumn() : base(ElementProperties.DRIVER_PLATFORMS, 200)
            {
            }

            protected override string InnerCalculatePresentedString(DriverInfo item)
            {
                return item.Platforms ?? string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new PlatformColumn(){DisplayName = DisplayName, Size = Size, Visible = Visible};
            }
        }

        [Serializable]
        public class DateColumn : GenericColumnInfo<DriverInfo>
        {
            public DateColumn() : base(ElementProperties.DRIVER_DATE, 100)
            {
            }

            protected override string InnerCalculatePresentedString(DriverInfo item)
            {
                // A missing date gives an empty cell. Otherwise the value is converted to local
                // time and formatted with the current culture's short date pattern, so 5 March
                // would show as 3/5 in the en-US format.
                return item.Date.HasValue ? string.Format("{0:d}", item.Date.Value.ToLocalTime()) : string.Empty;
            }

            public override ColumnInfo Clone()
            {
                return new DateColumn(){DisplayName = DisplayName, Size = Size, Visible = Visible};
            }
        }

        [Serializable]
        public class ImportDateColumn : GenericColumnInfo<DriverInfo>
        {
            public ImportDateColumn() : base(ElementProperties.DRIVER_IMPORT_DATE, 130)
            {
            }

            protected override string InnerCalculatePresentedString(DriverInfo item)
            {
                // ImportDate is not nullable, so there is always a value to show. It is converted
                // to local time and printed with the default date and time format.
                return item.ImportDate.ToLocalTime().ToString();
            }

            public override ColumnInfo Clone()
            {
                return new ImportDateColumn(){DisplayName = DisplayName, Size = Size, Visible = Visible};
            }
        }

        [Serializable]
        public class EnabledColumn : GenericColumnInfo<DriverInfo>
        {
            public EnabledColumn(bool visible) : base(ElementProperties.DRIVER_ENABLED, visible)
            {
            }

            protected override string InnerCalculatePresentedString(DriverInfo item)
            {
                // Uses the standard bool text, so the cell shows True or False.
                return item.Enabled.ToString();
            }

            public override ColumnInfo Clone()
            {
                return new EnabledColumn(Visible){Visible = Visible, DisplayName = DisplayName, Size = Size};
            }
        }

        /// <summary>
        /// Needs a non-empty selection, because the first driver's INF file name names the target.
        /// The count and the plural flag shape the message, so selecting three drivers passes a
        /// count of 3 and a flag of true.
        /// </summary>
        public bool ShowConfirmActionMessage(IList<DriverInfo> selected, string action)
        {
            return ShowConfirmActionMessage(action,
                selected[0].InfFileName, 
                selected.Count, 
                ManagementStrings.ThiswillEnableDriverInAllAssociatedFolders(action, selected.Count > 1));
        }

        /// <summary>
        /// The form factory creates the properties window for the given driver, and the snap-in
        /// shows it as a dialog.
        /// </summary>
        public void ShowDriverProperties(DriverInfo driver)
        {
            IManagementWindow propsWindow = ClientEnvironment.FormFactory.CreateDriverPropsWindow(driver);
            SnapIn.ShowDialog(propsWindow);
        }

        /// <summary>
        /// Raises the event only when it has subscribers, so callers need no null check of their
        /// own.
        /// </summary>
        private void InvokeOnShowDriverProperties(DriverInfo driverInfo)
        {
            if (OnShowDriverProperties != null)
                OnShowDriverProperties(driverInfo);
        }

        /// <summary>
        /// Uses the same DriverId key as DriverInfoIdentityComparer and DriverInfoContentComparer,
        /// so the identity of a driver is the same wherever this view compares drivers.
        /// </summary>
        public class DriverIdentityExtractor : IIdentityExtractor<DriverInfo, DriverId>
        {
            public DriverId ExtractIdentity(DriverInfo element)
            {
                return element.DriverId;
            }
        }
    }
}

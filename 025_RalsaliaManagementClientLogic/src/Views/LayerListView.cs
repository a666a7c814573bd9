/*
 * Shows base image records ("layers") as a paged list whose columns each turn one BaseImageInfo
 * into the text of a cell. OnInitialize sets the default sort and builds a paging model over a
 * server query. It hands that model to a BIListPresenter and adds toolbar and context-menu
 * actions, each only when the user holds the matching permission. Each action raises an event that
 * carries the selected items, or the first of them, to its subscribers. OnSelectionChanged then
 * enables each action from the selection count, and the handlers that read only the first item
 * rely on that rule.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Resources.DisplayEnums;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;
using Ralsalia.Common.Resources;
using Identifier=System.Int32;

namespace Ralsalia.Management.ClientLogic.Views
{
  public abstract class LayerListView : StandardListView<BaseImageInfo>, ILayerListView
  {
    /// <summary>
    /// Built once per view instance and returned by DefaultColumns; the OS license and Files
    /// columns are constructed with false for their visibility argument, while the others use their
    /// base defaults.
    /// </summary>
    private readonly IList<ColumnInfo> defaultColumns = new List<ColumnInfo>
      {
        new IdColumn(),
        new NameColumn(),
        new VersionColumn(),
        new DescriptionColumn(),
        new NumCVDsColumn(),
        new NumPendingCVDsColumn(),
        new ComplianceColumn(),
        new SizeColumn(),
        new DateColumn(),
        new MachineNameColumn(),
        new MachineOsNameColumn(),
        new OsLicenseColumn(false),
        new MachineVendorNameColumn(),
        new FilesColumn(false),
        new LaptopColumn()
      };

    /// <summary>
    /// Each action field stays null when the user lacks the permission that adds it, so every later
    /// use checks for null first.
    /// </summary>
    private IClientAction editBaseImageDataAction;
    private IClientAction upgradeAction;
    private IClientAction showBIAction;
    private IClientAction removeAction;
    private IClientAction showBIAssignmentsAction;
    protected IClientAction programFileDiffAction;
    /// <summary>
    /// Nothing in this class assigns this field, so it stays null unless a derived class sets it;
    /// OnSelectionChanged checks for null before enabling it.
    /// </summary>
    protected IClientAction createReferenceCvdFromBIAction;

    #region Events

    /// <summary>
    /// Carries the whole selection, so several layers can be removed at once; the other single-item
    /// events below pass only the first selected layer.
    /// </summary>
    public event Action<IList<BaseImageInfo>> RemoveAction;

    public event Action<BaseImageInfo> EditBiInfoAction;

    public event Action<BaseImageInfo> ShowBiInfoAction;

    /// <summary>
    /// The bool is whether the user holds the EditBaseImage permission, read again each time the
    /// upgrade action fires.
    /// </summary>
    public event Action<BaseImageInfo, bool> UpgradeAction;

    public event Action<BaseImageInfo> CreateReferenceCvdFromBI;
    public event Action<IList<BaseImageInfo>> ProgramFileDiffAction;
    public event Action<BaseImageInfo> GoToBIAssignments;

    #endregion Events

    #region Columns

    protected override IList<ColumnInfo> DefaultColumns
    {
      get { return defaultColumns; }
    }

    [Serializable]
    public class IdColumn : IDColumnInfo<BaseImageInfo>
    {
      public IdColumn()
        : base(ElementProperties.BASE_IMAGE_ID)
      {
      }

      /// <summary>
      /// Shows only the numeric ID part of the identifier; the version has its own column.
      /// </summary>
      protected override string InnerCalculatePresentedString(BaseImageInfo item)
      {
        return item.BiIdentifier.ID.ToString();
      }

      /// <summary>
      /// Each column's Clone builds a new column and copies the display name, width and visibility
      /// onto it.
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
    public class NameColumn : GenericColumnInfo<BaseImageInfo>
    {
      public NameColumn() : base(ElementProperties.BASE_IMAGE_NAME, 150)
      {
      }

      protected override string InnerCalculatePresentedString(BaseImageInfo item)
      {
        // A null name is shown as an empty cell rather than failing the row.
        return item.Name ?? string.Empty;
      }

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
    public class DescriptionColumn : DescriptionColumnBase<BaseImageInfo>
    {
      public DescriptionColumn() : base(ElementProperties.BASE_IMAGE_DESCRIPTION, 300)
      {
      }

      protected override string GetDescription(BaseImageInfo item)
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
    public class VersionColumn : GenericColumnInfo<BaseImageInfo>
    {
      public VersionColumn()
        : base(ElementProperties.BASE_IMAGE_VERSION)
      {
      }

      protected override string InnerCalculatePresentedString(BaseImageInfo item)
      {
        // Shows only the version part of the same identifier that IdColumn reads.
        return item.BiIdentifier.Version.ToString();
      }

      public override ColumnInfo Clone()
      {
        return new VersionColumn
        {
          DisplayName = DisplayName,
          Size = Size,
          Visible = Visible
        };
      }
    }

    [Serializable]
    public class NumCVDsColumn : GenericColumnInfo<BaseImageInfo>
    {
      public NumCVDsColumn()
        : base(ElementProperties.BASE_IMAGE_CVD_NUMBER)
      {
      }

      protected override string InnerCalculatePresentedString(BaseImageInfo item)
      {
        return item.NumOfCvds.ToString();
      }

      public override ColumnInfo Clone()
      {
        return new NumCVDsColumn
        {
          DisplayName = DisplayName,
          Size = Size,
          Visible = Visible
        };
      }
    }

    [Serializable]
    public class NumPendingCVDsColumn : GenericColumnInfo<BaseImageInfo>
    {
      public NumPendingCVDsColumn()
        : base(ElementProperties.BASE_IMAGE_PENDING_CVD_NUMBER)
      {
      }

      protected override string InnerCalculatePresentedString(BaseImageInfo item)
      {
        return item.NumOfPendingCvds.ToString();
      }

      public override ColumnInfo Clone()
      {
        return new NumPendingCVDsColumn
        {
          DisplayName = DisplayName,
          Size = Size,
          Visible = Visible
        };
      }
    }

    [Serializable]
    public class ComplianceColumn : GenericColumnInfo<BaseImageInfo>
    {
      public ComplianceColumn()
        : base(ElementProperties.BASE_IMAGE_COMPLIANCE)
      {
      }

      protected override string InnerCalculatePresentedString(BaseImageInfo item)
      {
        // A layer with no CVDs gets an empty cell instead of a percentage; with CVDs and a
        // Compliance of 80 the cell reads "80%".
        if(item.NumOfCvds == 0) return "";
        return item.Compliance + "%";
      }

      public override ColumnInfo Clone()
      {
        return new ComplianceColumn
        {
          DisplayName = DisplayName,
          Size = Size,
          Visible = Visible
        };
      }
    }

    [Serializable]
    public class SizeColumn : ByteCountColumn<BaseImageInfo>
    {
      public SizeColumn()
        : base(ElementProperties.BASE_IMAGE_SIZE, 100, true)
      {
      }

      protected override string InnerCalculatePresentedString(BaseImageInfo item)
      {
        // Formatting of the raw byte count is left to the ByteCountColumn base.
        return base.CalculateValue(item.ByteCount);
      }

      public override ColumnInfo Clone()
      {
        return new SizeColumn
        {
          DisplayName = DisplayName,
          Size = Size,
          Visible = Visible
        };
      }
    }

    [Serializable]
    public class FilesColumn : GenericColumnInfo<BaseImageInfo>
    {
      public FilesColumn(bool visible)
        : base(ElementProperties.BASE_IMAGE_FILES, visible)
      {
      }

      protected override string InnerCalculatePresentedString(BaseImageInfo item)
      {
        return item.FileCount.ToString();
      }

      public override ColumnInfo Clone()
      {
        // Visibility goes through the constructor here, because this column has no parameterless
        // constructor.
        return new FilesColumn(Visible)
        {
          DisplayName = DisplayName,
          Size = Size,
        };
      }
    }

    [Serializable]
    public class DateColumn : GenericColumnInfo<BaseImageInfo>
    {
      public DateColumn()
        : base(ElementProperties.BASE_IMAGE_DATE, 200)
      {
      }

      protected override string InnerCalculatePresentedString(BaseImageInfo item)
      {
        var date = item.CaptureDate;

        // The capture date is converted to local time and formatted with the default ToString of
        // the current culture.
        return date.ToLocalTime().ToString();
      }

      public override ColumnInfo Clone()
      {
        return new DateColumn
        {
          DisplayName = DisplayName,
          Size = Size,
          Visible = Visible
        };
      }
    }

    [Serializable]
    public class MachineNameColumn : GenericColumnInfo<BaseImageInfo>
    {
      public MachineNameColumn()
        : base(ElementProperties.BASE_IMAGE_MACHINE_NAME, 150)
      {
      }

      protected override string InnerCalculatePresentedString(BaseImageInfo item)
      {
        return item.MachineName ?? string.Empty;
      }

      public override ColumnInfo Clone()
      {
        return new MachineNameColumn
        {
          DisplayName = DisplayName,
          Size = Size,
          Visible = Visible
        };
      }
    }

    [Serializable]
    public class MachineOsNameColumn : GenericColumnInfo<BaseImageInfo>
    {
      /// <summary>
      /// Maps the integer OsVersion to display text; Refresh swaps in a new instance.
      /// </summary>
      private IDisplayEnum<int> display = new OSVersionStringEnum();

      public MachineOsNameColumn()
        : base(ElementProperties.BASE_IMAGE_MACHINE_OS_VERSION, 150)
      {
      }

      protected override string InnerCalculatePresentedString(BaseImageInfo item)
      {
        return display.ToString(item.OsVersion);
      }

      public override ColumnInfo Clone()
      {
        // Unlike the other clones, DisplayName is not copied, so the clone keeps whatever its
        // constructor and base class set.
        return new MachineOsNameColumn
        {
          Size = Size,
          Visible = Visible
        };
      }

      public override void Refresh()
      {
        display =
          new OSVersionStringEnum();
      }
    }

    [Serializable]
    public class LaptopColumn : GenericColumnInfo<BaseImageInfo>
    {
      public LaptopColumn()
        : base(ElementProperties.BASE_IMAGE_LAPTOP, 150)
      {
      }

      protected override string InnerCalculatePresentedString(BaseImageInfo item)
      {
        // The laptop/desktop wording comes from the shared helper, so this column matches other
        // lists that use it.
        return LaptopColumnHelper.GetLaptopDesktopString(item.Laptop);
      }

      public override ColumnInfo Clone()
      {
        return new LaptopColumn
        {
          DisplayName = DisplayName,
          Size = Size,
          Visible = Visible
        };
      }
    }

    [Serializable]
    public class MachineVendorNameColumn : GenericColumnInfo<BaseImageInfo>
    {
      public MachineVendorNameColumn()
        : base(ElementProperties.BASE_IMAGE_MACHINE_VENDOR_NAME, 150)
      {
      }

      protected override string InnerCalculatePresentedString(BaseImageInfo item)
      {
        return item.Vendor ?? string.Empty;
      }

      public override ColumnInfo Clone()
      {
        return new MachineVendorNameColumn
        {
          DisplayName = DisplayName,
          Size = Size,
          Visible = Visible
        };
      }
    }

    [Serializable]
    public class OsLicenseColumn : GenericColumnInfo<BaseImageInfo>
    {
      public OsLicenseColumn(bool v)
        : base(ElementProperties.BASE_IMAGE_OS_LIC_TYPE, v)
      {
      }

      protected override string InnerCalculatePresentedString(BaseImageInfo item)
      {
        return item.OsLicenseType ?? string.Empty;
      }

      public override ColumnInfo Clone()
      {
        // Visible is passed to the constructor and then set again in the initializer; both carry
        // the same value.
        return new OsLicenseColumn(Visible)
        {
          DisplayName = DisplayName,
          Size = Size,
          Visible = Visible
        };
      }
    }

    #endregion Columns

    protected override string GetTypeName(bool isMultiple)
    {
      // Picks the plural or singular resource string, depending on whether the caller is naming
      // several layers or one.
      return isMultiple ? ManagementStrings.Layers() : ManagementStrings.Layer();
    }

    public override IPresenter OnInitialize()
    {
      // Before we call OnInitialize in the parent type we need to initialize the default sort column.

      DefaultSortBy = new IdColumn().SortProperty;

      base.OnInitialize();

      // The paging model ties together the server query, the page settings, identity matching by
      // Id, content comparison, an identity extractor and a reflection-based copier for
      // BaseImageInfo.
      var pagingModel = new PagingModel<BaseImageInfo, Identifier>(
        SnapIn.ManagementApi(ViewEnvironment.ServerIP).CreateBIQuery(), PageProperties,
        new BIInfoIdentityComparer(), new BIInfoContentComparer(this), new BiIdentityExtractor(), new ReflectionObjectCopier<BaseImageInfo>());

      // The presenter is given its own new Timer together with the view, the API and the paging
      // model.
      var presenter = new BIListPresenter(this, 
        SnapIn.ManagementApi(ViewEnvironment.ServerIP),
        pagingModel,
        new Timer()
        );

      // Permissions are read once here, so an action missing at startup is not added later, even
      // if permissions change.
      bool editBaseImageDataActionPermission = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.EditBaseImage);
      bool removeActionPermission = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.RemoveBaseImage);
      bool upgradeActionPermission = UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.UpgradeBaseImage);

      if (editBaseImageDataActionPermission)
      editBaseImageDataAction = AddListViewItemContextMenuAndToolbarAction(
        ManagementStrings.Edit(),
        OnEditAction,
        ToolbarIcon.Edit
        );
      if (removeActionPermission)
      removeAction = AddListViewItemContextMenuAndToolbarAction(
        ManagementStrings.Delete(),
        OnRemoveAction,
        ToolbarIcon.Delete
        );

      // A separator goes before the upgrade action only when the Edit or Delete group is present
      // above it; with Edit and Upgrade the toolbar is Edit, separator, Upgrade.
      if (editBaseImageDataActionPermission || removeActionPermission)
      {
        if (upgradeActionPermission)
        AddSelectionActionSeparator();
      }

      if (upgradeActionPermission)
      upgradeAction = AddListViewItemContextMenuAndToolbarAction(
        ManagementStrings.UpdateCvdsWithThisLayerVersion(),
        OnUpgradeAction,
        ToolbarIcon.Refresh
        );

      // ViewBaseImages gates both the assignments entry, which is context-menu only, and the
      // Properties action.
      if( UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.ViewBaseImages))
      {
        showBIAssignmentsAction = AddListViewItemContextMenuAction(
            ManagementStrings.ViewAssignments(),
            InvokeGoToBIAssignments
            );
        AddSelectionActionSeparator();

        showBIAction = AddListViewItemContextMenuAndToolbarAction(
          ManagementStrings.Properties(),
          OnShowBIAction,
          ToolbarIcon.Props
          );
      }


      // Every action starts disabled because nothing is selected yet; OnSelectionChanged enables
      // them once rows are chosen.
      if (editBaseImageDataAction != null) editBaseImageDataAction.Enabled = false;
      if (showBIAction != null) showBIAction.Enabled = false;
      if (upgradeAction != null) upgradeAction.Enabled = false;
      if (removeAction != null) removeAction.Enabled = false;

      return presenter;
    }

    protected void OnProgramFileDiffAction()
    {
      var handler = ProgramFileDiffAction;
      if (handler != null) handler(GetSelectedDomainObjects());
    }

    private void InvokeGoToBIAssignments()
    {
      var handler = GoToBIAssignments;
      // Uses only the first selected layer; the assignments action is enabled only for a single
      // selection.
      if(handler != null) handler(GetSelectedDomainObjects()[0]);
    }

    /// <summary>
    /// Single-item actions need exactly one selected row, while Delete needs at least one. With
    /// three rows selected only Delete is enabled, and with none everything is disabled. The
    /// handlers that read index 0 depend on this.
    /// </summary>
    protected override void OnSelectionChanged()
    {
      base.OnSelectionChanged();
      IList<BaseImageInfo> selected = GetSelectedDomainObjects();
      if (upgradeAction != null)
        upgradeAction.Enabled = (selected.Count == 1);
      if (editBaseImageDataAction != null)
        editBaseImageDataAction.Enabled = (selected.Count == 1);
      if (showBIAction != null)
        showBIAction.Enabled = (selected.Count == 1);
      if (removeAction != null)
        removeAction.Enabled = (selected.Count > 0);
      if (createReferenceCvdFromBIAction != null)
        createReferenceCvdFromBIAction.Enabled = (selected.Count == 1);
      if (showBIAssignmentsAction != null)
        showBIAssignmentsAction.Enabled = (selected.Count == 1);
    }

    private void OnUpgradeAction()
    {
      var handler = UpgradeAction;
      // The upgrade event fires for the first selected layer only, with the edit permission read
      // at click time.
      if (handler != null)
        handler(GetSelectedDomainObjects()[0], UserActionPermissions.ActionPermission(ViewEnvironment.ServerIP, UserActions.EditBaseImage));
    }

    private void OnRemoveAction()
    {
      var handler = RemoveAction;
      if (handler != null) handler(GetSelectedDomainObjects());
    }

    /// <summary>
    /// The row's default action always raises the properties event for that row, without checking
    /// whether the Properties action was added.
    /// </summary>
    protected override void RowDefaultAction(BaseImageInfo item)
    {
      OnShowBIAction(item);
    }

    private void OnShowBIAction()
    {
      // Reads the first selected item; reached from the Properties action, which is enabled only
      // for exactly one selection.
      OnShowBIAction(GetSelectedDomainObjects()[0]);
    }

    private void OnShowBIAction(BaseImageInfo item)
    {
      var handler = ShowBiInfoAction;
      if(handler != null) handler(item);
    }

    private void OnEditAction()
    {
      var handler = EditBiInfoAction;
      if(handler != null) handler(GetSelectedDomainObjects()[0]);
    }

    protected void OnCreateReferenceCvdFromBI()
    {
      var handler = CreateReferenceCvdFromBI;
      // Relies on createReferenceCvdFromBIAction being enabled only when exactly one row is
      // selected.
      if (handler != null) handler(GetSelectedDomainObjects()[0]);
    }
    #region ILayerListView Members

    public IEditBiWindow CreateEditBiWindow(BaseImageInfo bi)
    {
      // Window creation goes to the client's form factory, so this view only passes the layer
      // through.
      return ClientEnvironment.FormFactory.CreateEditBiWindow(bi);
    }

    public bool ShowConfirmDeleteMessage()
    {
      // Reads selected[0] for the name, so it expects at least one selected row, which is the
      // condition for Delete to be enabled.
      var selected = GetSelectedDomainObjects();

      // The first selected name and the total count are both passed along; the prompt can show one
      // name alone or the number of items.
      return ShowConfirmRemoveMessage(selected[0].Name, selected.Count, null);
    }

    public void ShowActionErrorMessage(Object action, IList<BaseImageInfo> failed)
    {
      // Only the number of failed layers reaches the base message; which ones failed is not shown.
      base.ShowActionErrorMessage(action, failed.Count);
    }

    #endregion

    #region Nested type: BIInfoContentComparer

    /// <summary>
    /// Equality comes from the default comparer built on this view; only the hash is overridden,
    /// and it is taken from Id.
    /// </summary>
    public class BIInfoContentComparer : DefaultContentComparer<BaseImageInfo>
    {
      public BIInfoContentComparer(IListView<BaseImageInfo> view) : base(view)
      {
      }

      public override int GetHashCode(BaseImageInfo obj)
      {
        return obj.Id.GetHashCode();
      }
    }

    #endregion

    #region Nested type: BIInfoIdentityComparer

    /// <summary>
    /// Treats two layers as the same record when their Id values match, which lets the paging model
    /// match rows across page refreshes.
    /// </summary>
    public class BIInfoIdentityComparer : IIdentityComparer<BaseImageInfo>
    {
      #region Implementation of IIdentityComparer<BaseImageInfo>

      public bool Equals(BaseImageInfo x, BaseImageInfo y)
      {
        // Two nulls count as the same record, while null against a non-null layer does not.
        if (x == null && y == null) return true;

        if (x == null || y == null) return false;

        return x.Id.Equals(y.Id);
      }

      public long GetHashCode(BaseImageInfo obj)
      {
        // The Id itself serves as the long hash, consistent with Equals comparing only Id.
        return obj.Id;
      }

      #endregion
    }

    #endregion
  }
}

namespace Management.Wpf.Wizards
{
  using System;
  using System.ComponentModel;
  using System.Windows;

  using Management.ClientCommon;
  using Management.ClientCommon.Controls;
  using Management.ClientCommon.Windows;
  using Management.ClientCommon.Wizards;
  using Management.Wpf.Controls;

  using Ralsalia.Common.SerializedObjects;
  using Ralsalia.Management.Common;

  /// <summary>
  /// Wizard used to rebase the pending image.
  /// </summary>
  public partial class RebaseWizard : IRebaseWizard
  {
    #region Fields

    /// <summary>
    /// Dependency property defines if to show the pending page or not.
    /// </summary>
    public static readonly DependencyProperty showPending = DependencyProperty.Register("ShowPending", typeof(bool), typeof(RebaseWizard));

    /// <summary>
    /// Dependency property defines if to show the CVD page or not.
    /// </summary>
    public static readonly DependencyProperty showCVDs = DependencyProperty.Register("ShowCVDs", typeof(bool), typeof(RebaseWizard));

    /// <summary>
    /// Dependency property defines if to show the enable page or not.
    /// </summary>
    public static readonly DependencyProperty enableBaseLayerPage = DependencyProperty.Register("EnableBaseLayerPage", typeof(bool), typeof(RebaseWizard));

    /// <summary>
    /// Dependency property defines if to show the app layer page or not.
    /// </summary>
    public static readonly DependencyProperty enableAppLayerPage = DependencyProperty.Register("EnableAppLayerPage", typeof(bool), typeof(RebaseWizard));

    /// <summary>
    /// The bi warning text.
    /// </summary>
    public readonly string BIWarningText = Ralsalia.Common.ManagementStrings.WarningBaseLayerChangeInARestoreOperation();

    /// <summary>
    /// Handlers fired after the bi type selection changes.
    /// </summary>
    private PageEventHandler baseLayerTypeSelectionChanged;
    private Action showingAppLayerSelectionPage;

    private Func<bool> allowBiSelectionPage;
    #endregion

    #region Properties

    /// <summary>
    /// Gets the wizard.
    /// </summary>
    protected override IWizard Wizard
    {
      get
      {
        return this.wizard;
      }
    }

    /// <summary>
    /// The base layer type selection changed.
    /// </summary>
    public event PageEventHandler BaseLayerTypeSelectionChanged
    {
      add
      {
        PageEventHandler handler = this.baseLayerTypeSelectionChanged;
        PageEventHandler eventHandler;

        // Lock-free add: the new handler list is stored only if no other thread changed the field
        // meanwhile, otherwise the loop retries with the newer list.
        do
        {
          eventHandler = handler;
          PageEventHandler newHandler = (PageEventHandler)Delegate.Combine(eventHandler, value);
          handler = System.Threading.Interlocked.CompareExchange(ref this.baseLayerTypeSelectionChanged, newHandler, eventHandler);
        }
        while (handler != eventHandler);
      }

      remove
      {
        PageEventHandler handler = this.baseLayerTypeSelectionChanged;
        PageEventHandler eventHandler;

        do
        {
          eventHandler = handler;
          // Removing a handler that was never added leaves the list as it was.
          PageEventHandler newHandler = (PageEventHandler)Delegate.Remove(eventHandler, value);
          handler = System.Threading.Interlocked.CompareExchange(ref this.baseLayerTypeSelectionChanged, newHandler, eventHandler);
        }
        while (handler != eventHandler);
      }
    }

    #region IRestoreWizard Members

    /// <summary>
    /// The showing app layer selection page.
    /// </summary>
    public event Action ShowingAppLayerSelectionPage
    {
      add
      {
        Action handler = this.showingAppLayerSelectionPage;
        Action eventHandler;

        // Same compare-and-retry pattern as the base layer event, so adding and removing from
        // different threads loses no handler.
        do
        {
          eventHandler = handler;
          Action newHandler = (Action)Delegate.Combine(eventHandler, value);
          handler = System.Threading.Interlocked.CompareExchange(ref this.showingAppLayerSelectionPage, newHandler, eventHandler);
        }
        while (handler != eventHandler);
      }

      remove
      {
        Action handler = this.showingAppLayerSelectionPage;
        Action eventHandler;

        do
        {
          eventHandler = handler;
          Action newHandler = (Action)Delegate.Remove(eventHandler, value);
          handler = System.Threading.Interlocked.CompareExchange(ref this.showingAppLayerSelectionPage, newHandler, eventHandler);
        }
        while (handler != eventHandler);
      }
    }
    /// <summary>
    /// Gets the pending list view control.
    /// </summary>
    public IDataListContainerControl PendingListViewControl
    {
      get
      {
        return this.PendingDeviceListControl;
      }
    }

    /// <summary>
    /// Gets the CVDs list view control.
    /// </summary>
    public IDataListContainerControl CvdListViewControl
    {
      get
      {
        return this.CVDListControl;
      }
    }

    /// <summary>
    /// Releases the two loading animations held by the app layer control; the control is assumed to
    /// be the concrete AppLayerSelectionControl, else the cast throws.
    /// </summary>
    public void CloseAnimations()
    {
      this.appLayerSelectionControl.loadingFilteredPictureHost.Dispose();
      this.appLayerSelectionControl.pictureBoxLoadingNormal.Dispose();
    }
    /// <summary>
    /// The license key control.
    /// </summary>
    public ILicenseKeyControl LicenseKeyControl
    {
      get
      {
        // The cast to AppLayerSelectionControl is needed because the interface does not expose its
        // properties control.
        return ((AppLayerSelectionControl)this.appLayerSelectionControl).biPropertiesControl.LicenseKeyControl;
      }
    }

    /// <summary>
    /// The app layer selection page.
    /// </summary>
    public ILayerSelectionPage AppLayerSelectionPage
    {
      get
      {
        return this.LayerSelectionPage;
      }
    }

    /// <summary>
    /// The app layer selection control.
    /// </summary>
    public IAppLayerSelectionControl AppLayerSelectionControl
    {
      get
      {
        return this.appLayerSelectionControl;
      }
    }

    /// <summary>
    /// The bi selection control.
    /// </summary>
    public IBISelectionOrUseCurrentControl BISelectionOrUseCurrentControl
    {
      get
      {
        return this.biSelectionOrUseCurrentControl;
      }
    }

    /// <summary>
    /// Get or set the enable base layer page.
    /// </summary>
    public bool EnableBaseLayerPage
    {
      get
      {
        return (bool)this.GetValue(enableBaseLayerPage);
      }
      set
      {
        this.SetValue(enableBaseLayerPage, value);
      }
    }

    /// <summary>
    /// Get or set the enable app layer page.
    /// </summary>
    public bool EnableAppLayerPage
    {
      get
      {
        return (bool)this.GetValue(enableAppLayerPage);
      }
      set
      {
        this.SetValue(enableAppLayerPage, value);
      }
    }

    /// <summary>
    /// Get or set show pending.
    /// </summary>
    public bool ShowPending
    {
      get
      {
        return (bool)this.GetValue(showPending);
      }
      set
      {
        this.SetValue(showPending, value);
      }
    }

    /// <summary>
    /// Gets or sets show cvds.
    /// </summary>
    public bool ShowCVDs
    {
      get
      {
        return (bool)this.GetValue(showCVDs);
      }
      set
      {
        this.SetValue(showCVDs, value);
      }
    }

    /// <summary>
    /// The init.
    /// </summary>
    public void Init(bool simple, bool showCVD, string title, Func<bool> enableBiSelectionPage)
    {
      // Kept so that later restore option or CVD selection changes can ask again whether the base
      // layer page is allowed; it must be set before any handler below can fire.
      this.allowBiSelectionPage = enableBiSelectionPage;
      // Both flags are set before InitializeComponent so the pages bound to ShowPending and
      // ShowCVDs see their final values when the XAML is built.
      this.ShowPending = !simple;
      this.ShowCVDs = showCVD;
      // The named controls used below only exist after this call; touching them earlier would hit
      // null fields.
      InitializeComponent();
      this.wizard.WindowTitleBaseText = title;
      this.BindWizardCancelFinishActions();
      this.biSelectionOrUseCurrentControl.BIWarning.Content = this.BIWarningText;
      // The validation page in this wizard never offers restore options; they are chosen on the
      // restore options page instead.
      this.restoreControl.HideRestoreOptions();
      this.biSelectionOrUseCurrentControl.BITypeSelectionChanged += this.BITypeChanged;
      this.restoreOptionsControl.RestoreOptionChanged += this.RestoreOptionsChanged;
      this.CVDListControl.ListViewSelectionChanged += this.CvdSelectionChanged;
    }

    /// <summary>
    /// Handles restore option change.
    /// </summary>
    /// <param name="restoreOption">The restore option.</param>
    private void RestoreOptionsChanged(RestoreOption restoreOption)
    {
      this.SetLayerPagesVisability(restoreOption);
    }

    /// <summary>
    /// Handles CVD selection change.
    /// </summary>
    private void CvdSelectionChanged()
    {
      // A new CVD selection can change what the caller's check returns, so the pages are evaluated
      // again with the current option.
      this.SetLayerPagesVisability(this.restoreOptionsControl.RestoreOption);
    }

    /// <summary>
    /// Handle restore option changed.
    /// </summary>
    /// <param name="restoreOption">The restore option.</param>
    private void SetLayerPagesVisability(RestoreOption restoreOption)
    {
      // Layer pages open only for the cross-OS revert, the one option that sends layer choices,
      // and when the caller's check agrees; the check is not called for other options. The
      // caller's delegate must not be null.
      var visibility = restoreOption.Equals(RestoreOption.CrossOsRevert) && this.allowBiSelectionPage.Invoke();
      this.EnableBaseLayerPage = visibility;
      this.EnableAppLayerPage = visibility;
      // The page is enabled as well as the bound flags, so the wizard cannot step onto a layer
      // page the user is not allowed to see.
      this.SetPageEnabled<ILayerSelectionPage>(visibility);
    }

    /// <summary>
    /// Fires on closing.
    /// </summary>
    /// <param name="e">The event arguments.</param>
    protected override void OnClosing(CancelEventArgs e)
    {
      // Detaches the handlers added in Init so the child controls no longer call into a closing
      // window; they must match Init one for one.
      this.biSelectionOrUseCurrentControl.BITypeSelectionChanged -= this.BITypeChanged;
      this.restoreOptionsControl.RestoreOptionChanged -= this.RestoreOptionsChanged;
      this.CVDListControl.ListViewSelectionChanged -= this.CvdSelectionChanged;

      base.OnClosing(e);
    }

    /// <summary>
    /// Handles bi type selection change.
    /// </summary>
    private void BITypeChanged()
    {
      // With no subscribers the change is ignored; subscribers always receive the base layer page,
      // not the control that raised it.
      if (this.baseLayerTypeSelectionChanged != null)
      {
        this.baseLayerTypeSelectionChanged(this.biSelectionPage);
      }
    }

    /// <summary>
    /// The set bi properties control details.
    /// </summary>
    /// <param name="info">
    /// The info.
    /// </param>
    /// <param name="inventory">
    /// The inventory.
    /// </param>
    public void SetBIPropertiesControlDetails(BaseImageInfo info, MachineInventory inventory)
    {
      this.appLayerSelectionControl.biPropertiesControl.BaseImage = info;
      // A null inventory keeps whatever inventory the properties control already had, while the
      // base image is always replaced.
      if (inventory != null)
      {
        this.appLayerSelectionControl.biPropertiesControl.Inventory = inventory;
      }
    }

    /// <summary>
    /// Fires when bi selection page is choosed.
    /// </summary>
    /// <param name="arg1">The sender.</param>
    /// <param name="arg2">The event arguments.</param>
    private void BiSelectionPageSelecting(object arg1, WizardEventArgs arg2)
    {
      // The field is copied to a local first so a handler removed on another thread between the
      // check and the call cannot leave a null to invoke.
      var fire = this.showingAppLayerSelectionPage;
      if (fire != null)
      {
        fire();
      }
    }
    #endregion

    /// <summary>
    /// Gets or sets the summary.
    /// </summary>
    public string Summary
    {
      get
      {
        return this.SummaryPage.SummaryText;
      }

      set
      {
        this.SummaryPage.SummaryText = value;
      }
    }

    /// <summary>
    /// The restore validation control.
    /// </summary>
    public IRestoreValidationControl RestoreValidationControl
    {
      get
      {
        return this.restoreControl;
      }
    }

    /// <summary>
    /// Gets machine name control.
    /// </summary>
    public IMachineNameControl MachineNameControl
    {
      get
      {
        return this.machineNameControl;
      }
    }

    /// <summary>
    /// Gets restore options control.
    /// </summary>
    public IRestoreOptionsControl RestoreOptionsControl
    {
      get
      {
        return this.restoreOptionsControl;
      }
    }

    /// <summary>
    /// Sets the caption.
    /// </summary>
    public string Caption
    {
      set
      {
        // Write-only; sets the same title text that Init sets from its title argument.
        this.wizard.WindowTitleBaseText = value;
      }
    }
    #endregion
  }
}

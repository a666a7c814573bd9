namespace Management.Wpf.Wizards
{
  using System;
  using System.Windows;

  using Management.ClientCommon;
  using Management.ClientCommon.Controls;
  using Management.ClientCommon.Windows;
  using Management.ClientCommon.Wizards;

  /// <summary>
  /// Interaction logic for RestoreWizard.xaml
  /// </summary>
  public partial class RestoreWizard : IRestoreWizard
  {
    /// <summary>
    /// The show pending page property.
    /// </summary>
    public static readonly DependencyProperty showPendingPageProperty = DependencyProperty.Register("ShowAdvancedPages", typeof(bool), typeof(RestoreWizard));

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

    #region IRestoreWizard Members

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
    /// Get or sets show pending page.
    /// </summary>
    public bool ShowAdvancedPages
    {
      get
      {
        return (bool)this.GetValue(showPendingPageProperty);
      }
      set
      {
        this.SetValue(showPendingPageProperty, value);
      }
    }

    /// <summary>
    /// The init.
    /// </summary>
    public void Init(bool simple, bool showCVDs, string title, Func<bool> enableBiSelectionPage)
    {
      // Set before InitializeComponent so the pages bound to ShowAdvancedPages are built with the
      // final value; the other Init arguments are not used by this wizard.
      this.ShowAdvancedPages = !simple;
      this.InitializeComponent();
      // Needs the wizard created by InitializeComponent, so it must come after it.
      this.BindWizardCancelFinishActions();
    }

    /// <summary>
    /// Gets or sets the summary.
    /// </summary>
    public string Summary
    {
     get
     {
       return this.summaryPage.SummaryText;
     }

     set
     {
       this.summaryPage.SummaryText = value;

     }
    }

    /// <summary>
    /// The restore validation control.
    /// </summary>
    public IRestoreValidationControl RestoreValidationControl
    {
      get
      {
        return this.assignmentValidationControl;
      }
    }
    #endregion
  }
}

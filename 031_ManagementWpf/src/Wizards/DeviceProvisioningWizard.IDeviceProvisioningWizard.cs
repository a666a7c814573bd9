/*
 * Implements IDeviceProvisioningWizard on the window by exposing inner page controls through
 * interface-typed getters and write-only setters. This lets a caller fill lists, show loading
 * labels, set details and read the result without touching WPF types. OnInitialized loads the
 * loading GIFs into three page controls, and CloseAnimations later disposes their picture hosts.
 * The IManagementWindow members are explicit implementations that forward to the Window's own
 * ShowDialog, Close, Closing and DialogResult.
 */
using System.ComponentModel;
using System.Windows;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Wizards;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.Wpf.Wizards
{
    public partial class DeviceProvisioningWizard : IDeviceProvisioningWizard
    {
        /// <summary>
        /// The WizardWindow base class reaches the wizard control through this override.
        /// </summary>
        protected override IWizard Wizard
        {
            get { return wizard; }
        }

        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            // Init also calls this after InitializeComponent, so the cancel and finish actions are
            // bound on either path.
            this.BindWizardCancelFinishActions();
            LoadingHelper.LoadGifsFromResource(this.BiSelectionControl.pictureBoxLoadingNormal);
            LoadingHelper.LoadGifsFromResource(biValidationControl.pictureBoxLoadingNormal);
            LoadingHelper.LoadGifsFromResource(appLayerSelectionControl.pictureBoxLoadingNormal);
        }

        /// <summary>
        /// The disposed hosts and picture boxes are not recreated here, so call this only once the
        /// loading animations are no longer needed.
        /// </summary>
        public void CloseAnimations()
        {
            BiSelectionControl.loadingFilteredPictureHost.Dispose();
            biValidationControl.pictureBoxLoadingNormal.Dispose();
            biValidationControl.loadingFilteredPictureHost.Dispose();
            appLayerSelectionControl.loadingFilteredPictureHost.Dispose();
            appLayerSelectionControl.pictureBoxLoadingNormal.Dispose();
        }

        public IAppLayerSelectionControl AppLayerSelectionControl
        {
            get { return appLayerSelectionControl; }
        }

        public bool BaseImagePropertiesLoadingVisible
        {
            // True gives Visible and false gives Collapsed, so a hidden label takes no layout
            // space.
            set { this.BiSelectionControl.Loading_Label.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool AppLayerPropertiesLoadingVisible
        {
            set
            {
                appLayerSelectionControl.Loading_Label.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                // The diff button is hidden for either value, and Hidden keeps its layout space,
                // unlike Collapsed.
                appLayerSelectionControl.ProgramFilesDiffButton.Visibility = Visibility.Hidden;
            }
        }

        public void SetBiPropertiesControlDetails(BaseImageInfo info, MachineInventory inventory)
        {
            this.BiSelectionControl.biPropertiesControl.BaseImage = info;
            // A null inventory leaves any earlier inventory in place, so it stays shown alongside
            // the new base image.
            if (inventory != null)
            {
                this.BiSelectionControl.biPropertiesControl.Inventory = inventory;
            }
        }

        public void SetAppLayerPropertiesControlDetails(BaseImageInfo info, MachineInventory inventory)
        {
            // As with the base image page, a null inventory keeps the one already set.
            appLayerSelectionControl.biPropertiesControl.BaseImage = info;
            if (inventory != null)
            {
                appLayerSelectionControl.biPropertiesControl.Inventory = inventory;
            }
        }

        public IDataListContainerControl PendingListViewControl
        {
            get { return PendingDeviceListControl; }
        }

        public IDataListContainerControl PolicyListViewControl
        {
            get { return PolicyListControl; }
        }

        public IListSelectionControl VolumeSelectionControl
        {
            get { return volumeChooserControl; }
        }

        public IDataListContainerControl BiListViewControl
        {
            get { return this.BiSelectionControl.baseImageSelectionControl; }
        }

        public string PendingListViewErrorMessage
        {
            set
            {
                PendingListError.Text = value;
                // Null and "" both collapse the panel; any other text shows it, so passing an
                // empty string clears the error.
                PendingListErrorPan.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public void Init()
        {
            this.InitializeComponent();
	        this.BindWizardCancelFinishActions();
        }

        public ILicenseKeyControl LicenseKeyControl
        {
            // The license key control is nested inside the base image properties control on the
            // selection page.
            get { return this.BiSelectionControl.biPropertiesControl.LicenseKeyControl;}
        }

        public IMachineNameControl MachineNameControl
        {
            get { return machineNameControl; }
        }

        public IBIAssignmentValidationPage AssignValidationPage
        {
            get { return biAssignmentValidationPage; }
        }

        public IAssignValidationControl AssignValidationControl
        {
            get { return biValidationControl; }
        }

        public string Summary
        {
            // Write-only: the text is pushed to the summary page and cannot be read back through
            // this interface.
            set { summaryPage.SummaryText = value; }
        }

		/// <summary>
		/// Gets the dialog result
		/// </summary>
	    bool? IDeviceProvisioningWizard.DialogResult
	    {
			get { return DialogResult; }
	    }

		/// <summary>
		/// shows the dialog -equivalent to Window.ShowDialog
		/// </summary>
		/// <returns>dialog result</returns>
	    bool? Management.ClientCommon.Windows.IManagementWindow.ShowDialog()
		{
			// This is Window.ShowDialog, so it blocks until the window closes and returns its
			// DialogResult.
			return ShowDialog();
		}

		/// <summary>
		/// closes the window - equivalent to Window.Close
		/// </summary>
	    void Management.ClientCommon.Windows.IManagementWindow.Close()
		{
			this.Close();
		}

		/// <summary>
		/// Occurs before the window closes - equivalent to Window.Closing
		/// </summary>
	    event CancelEventHandler Management.ClientCommon.Windows.IManagementWindow.Closing
		{
			// Handlers join the Window's own Closing event, so setting Cancel in one keeps the
			// window open.
			add { Closing += value; }
			remove { Closing -= value; }
		}
    }
}

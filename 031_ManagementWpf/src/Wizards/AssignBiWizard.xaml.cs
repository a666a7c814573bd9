namespace Management.Wpf.Wizards
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Contracts;
    using System.Windows;
    using System.Windows.Controls;

    using Management.ClientCommon;
    using Management.ClientCommon.Controls;
    using Management.ClientCommon.Wizards;
    using Management.Wpf.Controls;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.Common;

    /// <summary>
    /// Interaction logic for AssignBiWizard.xaml.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling"
        , Justification = "Just a handy utility class.")]
    [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance"
        , Justification = "The wizard inherits WizardBase, which defines full logic.")]
    public partial class AssignBiWizard : IAssignBiWizard
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AssignBiWizard"/> class.
        /// </summary>
        /// <param name="migration">A value indicating whether the assignment is a migration from
        /// plain client kit to portable mode or not.</param>
        public AssignBiWizard(bool migration)
        {
            this.InitializeComponent();
            // The download options are shown only for a migration; when collapsed, DownloadOnly
            // still returns whatever the hidden control holds.
            this.downloadOptionsControl.Visibility = migration ? Visibility.Visible : Visibility.Collapsed;
            this.cvdsSelectionControl.InitColumns();
        }

        /// <summary>
        /// The ShowingSummaryPage event.
        /// </summary>
        public event Action ShowingSummaryPage;

        /// <summary>
        /// The ShowingBiSelectionPage event.
        /// </summary>
        public event Action ShowingBiSelectionPage;

        /// <summary>
        /// The SelectingBiAssignmentValidationPage event.
        /// </summary>
        public event Action SelectingBiAssignmentValidationPage;

        /// <summary>
        /// The SelectingMachineNamePage event.
        /// </summary>
        public event Action SelectingMachineNamePage;

        /// <summary>
        /// The ShowingAppLayerSelectionPage event.
        /// </summary>
        public event Action ShowingAppLayerSelectionPage;

        /// <summary>
        /// Gets the CVDs selection control of the wizard.
        /// </summary>
        /// <returns>The CVDs selection control.</returns>
        public ICvdsSelectionControl GetCvdsSelectionControl()
        {
            return this.cvdsSelectionControl;
        }

        /// <summary>
        /// Performs the base OnInitialized and binds the wizards cancel and finish actions.
        /// </summary>
        /// <param name="e">The arguments.</param>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Cancel and finish are bound after base.OnInitialized so the wizard's own
            // initialization has completed before the actions are attached.
            this.BindWizardCancelFinishActions();
            // The loading animations are loaded here, after base initialization, so the selection
            // and validation controls already exist; CloseAnimations disposes the same hosts and
            // picture boxes, so it must run only once, after the wizard finishes, and no loading
            // indicator may be shown afterwards.
            LoadingHelper.LoadGifsFromResource(biSelectionControl.pictureBoxLoadingNormal);
            LoadingHelper.LoadGifsFromResource(biValidationControl.pictureBoxLoadingNormal);
        }

        /// <summary>
        /// Closes the gifs after wizard finish.
        /// </summary>
        public void CloseAnimations()
        {
            // Both the hosted picture boxes and their hosts are disposed, for the selection
            // control and the validation control alike; a control left out here keeps its
            // animation resources alive.
            biSelectionControl.loadingFilteredPictureHost.Dispose();
            biSelectionControl.pictureBoxLoadingNormal.Dispose();
            biValidationControl.pictureBoxLoadingNormal.Dispose();
            biValidationControl.loadingFilteredPictureHost.Dispose();
        }   
        #region IAssignBiWizard members

        /// <summary>
        /// Gets the base image selection control.
        /// </summary>
        public IBiSelectionControl BiSelectionControl
        {
            get
            {
                return this.biSelectionControl;
            }
        }

        /// <summary>
        /// Gets the base image selection control as an IDataListContainerControl, which has no
        /// generic types in order for the framework to make use of it.
        /// </summary>
        public IDataListContainerControl BiListViewControl
        {
            get
            {
                // This returns the inner list control rather than the outer selection control,
                // because callers need the non-generic container interface.
                return this.biSelectionControl.baseImageSelectionControl;
            }
        }

        /// <summary>
        /// Gets the application layer selection control.
        /// </summary>
        public IAppLayerSelectionControl AppLayerSelectionControl
        {
            get
            {
                return this.appLayerSelectionControl;
            }
        }

        /// <summary>
        /// Gets the assignment validation control.
        /// </summary>
        public IAssignValidationControl AssignValidationControl
        {
            get
            {
                return this.biValidationControl;
            }
        }

        /// <summary>
        /// Gets the assignment validation page.
        /// </summary>
        public IBIAssignmentValidationPage AssignValidationPage
        {
            get
            {
                return this.biAssignmentValidationPage;
            }
        }

        /// <summary>
        /// Sets a value indicating whether the base image properties control is still waiting for
        /// properties to be loaded.
        /// </summary>
        public bool BaseImagePropertiesLoadingVisible
        {
            set
            {
                // The label and the animation host are always switched together so the loading
                // text never shows without its animation or the reverse.
                this.biSelectionControl.Loading_Label.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                this.biSelectionControl.loadingFilteredPictureHost.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Sets the information for the BI properties control.
        /// </summary>
        /// <param name="info">Containing the image properties.</param>
        /// <param name="inventory">Containing the inventory properties.</param>
        public void SetBiPropertiesControlDetails(BaseImageInfo info, MachineInventory inventory)
        {
            this.biSelectionControl.biPropertiesControl.BaseImage = info;
            // A null inventory leaves the inventory previously shown in place, so the properties
            // control can show a new image alongside an older inventory.
            if (inventory != null)
            {
                this.biSelectionControl.biPropertiesControl.Inventory = inventory;
            }
        }

        /// <summary>
        /// Sets the information for the App properties control.
        /// </summary>
        /// <param name="info">Containing the image properties.</param>
        /// <param name="inventory">Containing the inventory properties.</param>
        public void SetAppPropertiesControlDetails(BaseImageInfo info, MachineInventory inventory)
        {
            this.appLayerSelectionControl.biPropertiesControl.BaseImage = info;
            // As with the base image properties, a null inventory keeps the previously set
            // inventory rather than clearing it.
            if (inventory != null)
            {
                this.appLayerSelectionControl.biPropertiesControl.Inventory = inventory;
            }
        }

        /// <summary>
        /// Sets a warning for the BI selection control prompting to first assigning a CVD.
        /// </summary>
        public string BaseImageCvdCountWarning
        {
            set
            {
                // The same warning goes to both the desktop selection and the image selection
                // controls, so either page shows it; passing a different value means setting both
                // again.
                this.cvdsSelectionControl.Warning = value;
                this.biSelectionControl.Warning = value;
            }
        }

        /// <summary>
        /// Sets the header text for the Selection Page.
        /// </summary>
        public string SelectionPageCaption
        {
            set { this.BISelectionPage.Caption = value; }
        }

        /// <summary>
        /// Sets the description text for the Selection Page.
        /// </summary>
        public string SelectionPageDescription
        {
            set { this.BISelectionPage.Description = value; }
        }

        /// <summary>
        /// Sets the title of the selection page list.
        /// </summary>
        public string SelectionListHeader
        {
            set { this.biSelectionControl.SelectionListHeader.Text = value; }
        }

        /// <summary>
        /// Sets the title of the selection page properties.
        /// </summary>
        public string SelectionProperties
        {
            set { this.biSelectionControl.SelectedPropertiesHeader.Text = value; }
        }

        /// <summary>
        /// Sets the summary message of the wizard. This message appears on the wizard summary page.
        /// </summary>
        public string Summary
        {
            set { this.summaryPage.SummaryText = value; }
        }

        /// <summary>
        /// Raises the ShowingSummaryPage event
        /// </summary>
        /// <param name="arg1">The event sender.</param>
        /// <param name="arg2">The arguments.</param>
        private void SummaryPageSelecting(object arg1, WizardEventArgs arg2)
        {
            // Each page-selecting handler raises its event only when a subscriber exists; with
            // none attached, moving to the page does nothing beyond the page's own display.
            if (this.ShowingSummaryPage != null)
            {
                this.ShowingSummaryPage();
            }
        }

        /// <summary>
        /// Raises the SelectingBiAssignmentValidationPage event.
        /// </summary>
        /// <param name="arg1">The event sender.</param>
        /// <param name="arg2">The arguments.</param>
        private void BiAssignmentValidationPageSelecting(object arg1, WizardEventArgs arg2)
        {
            // The validation page's animation visibility is set before the event is raised, so the
            // loading indicator is already in place while handlers run validation.
            LoadingHelper.SetGifsVisibility(biValidationControl);
            if (this.SelectingBiAssignmentValidationPage != null)
            {
                this.SelectingBiAssignmentValidationPage();
            }
        }
        
        /// <summary>
        /// Sets or gets the window title.
        /// </summary>
        public string WindowTitleBaseText
        {
            get { return this.wizard.WindowTitleBaseText; }
            set { this.wizard.WindowTitleBaseText = value; }
        }

        /// <summary>
        /// True if only download is required, false if it's required to sync.
        /// </summary>
        public bool DownloadOnly
        {
            // This reads the control's current choice each time; it is not captured when the page
            // is left.
            get { return this.downloadOptionsControl.DownloadOnly; }
        }

        /// <summary>
        /// Gets the machine name control.
        /// </summary>
        public IMachineNameControl MachineNameControl
        {
            get { return this.machineNameControl; }
        }

        /// <summary>
        /// Raises the SelectingMachineNamePage event.
        /// </summary>
        /// <param name="arg1">The event sender.</param>
        /// <param name="arg2">The arguments.</param>
        private void MachineNameSelecting(object arg1, WizardEventArgs arg2)
        {
            if (this.SelectingMachineNamePage != null)
            {
                this.SelectingMachineNamePage();
            }
        }
        
        /// <summary>
        /// Gets the license key control.
        /// </summary>
        public ILicenseKeyControl LicenseKeyControl
        {
            get
            {
                // The base image licence key control lives inside the base image properties
                // control; the application layer page has its own, separate one, so keys entered
                // on one page do not appear on the other.
                return this.biSelectionControl.biPropertiesControl.LicenseKeyControl;
            }
        }

        /// <summary>
        /// Gets the application layer license key control.
        /// </summary>
        public ILicenseKeyControl AppLicenseKeyControl
        {
            get
            {
                return this.appLayerSelectionControl.biPropertiesControl.LicenseKeyControl;
            }
        }

        /// <summary>
        /// Raises the ShowingBiSelectionPage event
        /// </summary>
        /// <param name="arg1">The event sender.</param>
        /// <param name="arg2">The arguments.</param>
        private void BiSelecting(object arg1, WizardEventArgs arg2)
        {
            if (this.ShowingBiSelectionPage != null)
            {
                this.ShowingBiSelectionPage();
            }
        }

        /// <summary>
        /// Raises the ShowingAppLayerSelectionPage event.
        /// </summary>
        /// <param name="arg1">The event sender.</param>
        /// <param name="arg2">The arguments.</param>
        private void AppLayerSelecting(object arg1, WizardEventArgs arg2)
        {
            if (this.ShowingAppLayerSelectionPage != null)
            {
                this.ShowingAppLayerSelectionPage();
            }
        }

        #endregion

        #region WizardWindow members

        /// <summary>
        /// Gets the wizard instance of the Wpf window.
        /// </summary>
        [ContractVerification(false)]
        protected override IWizard Wizard
        {
            get
            {
                return this.wizard;
            }
        }

        #endregion
    }
}

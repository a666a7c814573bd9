/*
 * Hosts a dry-run wizard window and exposes its layer-selection controls, report name and license
 * key control through IDryRunWithLayersWizard, so outside code can read and fill them without
 * handling the WPF controls directly. Page selection and report-name edits are passed on as
 * parameterless events. InitializeComponent builds the controls in the constructor, OnInitialized
 * configures them, and their loading-animation hosts are released when the window closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Wizards;
using Management.ClientCommon.Windows;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

// ReSharper disable CheckNamespace
namespace Management.Wpf.Wizards
// ReSharper restore CheckNamespace
{
    public partial class DryRunWithLayersWizard : WizardWindow, IDryRunWithLayersWizard
    {
        /// <summary>
        /// Returns the same control instance on every call, so callers working through the
        /// interface share its state with the page.
        /// </summary>
        public ICvdsSelectionControl GetCvdsSelectionControl()
        {
            return this.cvdsSelectionControl;
        }

        public DryRunWithLayersWizard()
        {
            this.InitializeComponent();
            // Must run after InitializeComponent, which creates the named control fields; before
            // that call the field is still null.
            this.cvdsSelectionControl.InitColumns();
        }

        protected override IWizard Wizard
        {
            get
            {
                return this.wizard;
            }
        }

        /// <summary>
        /// Base initialization runs first. The base layer list is then limited to one selected
        /// item, and the loading image is loaded into the app layer control.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            this.BindWizardCancelFinishActions();
            this.baseLayerSelectionControl.SelectionMode = System.Windows.Controls.SelectionMode.Single;
            LoadingHelper.LoadGifsFromResource(this.appLayerSelectionControl.pictureBoxLoadingNormal);
        }

        public string ReportName
        {
            get
            {
                return this.reportNameText.Text;
            }
            set
            {
                this.reportNameText.Text = value;
            }
        }

        /// <summary>
        /// The base layer animations are stopped and both loading picture hosts are disposed before
        /// the base class runs its own closing logic.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            this.baseLayerSelectionControl.CloseAnimations();
            this.appLayerSelectionControl.loadingFilteredPictureHost.Dispose();
            this.appLayerSelectionControl.pictureBoxLoadingNormal.Dispose();
            base.OnClosing(e);
        }

        #region Implementation of IDryRunWithLayersWizard

        public IBISelectionOrUseCurrentControl BaseLayerSelectionControl
        {
            get
            {
                return this.baseLayerSelectionControl;
            }
        }

        public IAppLayerSelectionControl AppLayerSelectionControl
        {
            get
            {
                return this.appLayerSelectionControl;
            }
        }

        #endregion

        # region Implementation of IProgramFileDiffWizardBase
        public string WindowTitleBaseText
        {
            get
            {
                return wizard.WindowTitleBaseText;
            }
            set
            {
                wizard.WindowTitleBaseText = value;
            }
        }

        /// <summary>
        /// The base image is always replaced, even with null, but a null inventory leaves the
        /// control's previous inventory in place.
        /// </summary>
        public void SetAppPropertiesControlDetails(BaseImageInfo info, MachineInventory inventory)
        {
            this.appLayerSelectionControl.biPropertiesControl.BaseImage = info;

            if (inventory != null)
            {
                this.appLayerSelectionControl.biPropertiesControl.Inventory = inventory;
            }
        }

        public event Action ShowingAppLayerSelectionPage;
        public event Action ReportNameChanged;

        public ILicenseKeyControl LicenseKeyControl
        {
            get
            {
                return appLayerSelectionControl.biPropertiesControl.LicenseKeyControl;
            }
        }

        # endregion

        /// <summary>
        /// Runs when the app layer selection page is being selected and forwards it as
        /// ShowingAppLayerSelectionPage; with no subscribers nothing happens.
        /// </summary>
        private void AppLayerSelectionPageSelecting(object arg1, WizardEventArgs arg2)
        {
            if (this.ShowingAppLayerSelectionPage != null)
            {
                this.ShowingAppLayerSelectionPage();
            }
        }

        /// <summary>
        /// Fires on every text change, so subscribers are notified once per edit and read the
        /// current value through ReportName.
        /// </summary>
        private void ReportName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.ReportNameChanged != null)
            {
                this.ReportNameChanged();
            }
        }
    }
}

/*
 * Drives a layer-update wizard window whose Cvds selection, app layer selection, assignment
 * validation and summary pages are exposed through IUpdateLayersWizard. Each page-selecting
 * handler forwards to its own parameterless event, so outside code can fill that page just before
 * it shows. Write-only properties push warning, caption, description and summary text into the
 * pages. Loading animations are loaded in OnInitialized and released only through CloseAnimations,
 * which nothing in this class calls itself, so the owner of the window has to call it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Wizards;
using Management.ClientCommon.Windows;
using Management.Wpf.Controls;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

// ReSharper disable CheckNamespace
namespace Management.Wpf.Wizards
// ReSharper restore CheckNamespace
{
    public partial class UpdateLayersWizard : WizardWindow, IUpdateLayersWizard
    {
        /// <summary>
        /// Each event is raised by the matching page-selecting handler below and is null-checked
        /// there, so having no subscriber is allowed.
        /// </summary>
        public event Action ShowingCvdsSelectionPage;
        public event Action ShowingAppLayerSelectionPage;
        public event Action ShowingBiAssignmentValidationPage;
        public event Action ShowingSummaryPage;

        public UpdateLayersWizard()
        {
            this.InitializeComponent();
            // Must follow InitializeComponent, which creates the named control fields; called
            // earlier, the field would still be null.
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
        /// After base initialization, both the app layer control and the validation control get
        /// their loading images loaded.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            this.BindWizardCancelFinishActions();
            LoadingHelper.LoadGifsFromResource(this.appLayerSelectionControl.pictureBoxLoadingNormal);
            LoadingHelper.LoadGifsFromResource(this.biValidationControl.pictureBoxLoadingNormal);
        }

        /// <summary>
        /// Releases the normal and filtered loading hosts of both controls that OnInitialized
        /// prepared.
        /// </summary>
        public void CloseAnimations()
        {
            this.appLayerSelectionControl.loadingFilteredPictureHost.Dispose();
            this.appLayerSelectionControl.pictureBoxLoadingNormal.Dispose();
            this.biValidationControl.pictureBoxLoadingNormal.Dispose();
            this.biValidationControl.loadingFilteredPictureHost.Dispose();
        }

        #region Implementation of IUpdateLayersWizard

        /// <summary>
        /// Exposes the same LayerSelectionPage under the interface's name; SelectionPageCaption and
        /// SelectionPageDescription write to this page as well.
        /// </summary>
        public ILayerSelectionPage AppLayerSelectionPage
        {
            get
            {
                return this.LayerSelectionPage;
            }
        }

        public IAppLayerSelectionControl AppLayerSelectionControl
        {
            get
            {
                return this.appLayerSelectionControl;
            }
        }

        public IAssignValidationControl AssignValidationControl
        {
            get
            {
                return this.biValidationControl;
            }
        }

        public ICvdsSelectionControl CvdsSelectionControl
        {
            get
            {
                return this.cvdsSelectionControl;
            }
        }

        public IBIAssignmentValidationPage AssignValidationPage
        {
            get
            {
                return this.biAssignmentValidationPage;
            }
        }

        /// <summary>
        /// The base image is always replaced, even with null, while a null inventory keeps whatever
        /// inventory the control already holds.
        /// </summary>
        public void SetAppPropertiesControlDetails(BaseImageInfo info, MachineInventory inventory)
        {
            this.appLayerSelectionControl.biPropertiesControl.BaseImage = info;

            if (inventory != null)
            {
                this.appLayerSelectionControl.biPropertiesControl.Inventory = inventory;
            }
        }

        /// <summary>
        /// Write-only: the value goes straight into the Warning of the Cvds selection control and
        /// cannot be read back here.
        /// </summary>
        public string BaseImageCvdCountWarning
        {
            set
            {
                this.cvdsSelectionControl.Warning = value;
            }
        }

        public string SelectionPageCaption
        {
            set
            {
                this.LayerSelectionPage.Caption = value;
            }
        }

        public string SelectionPageDescription
        {
            set
            {
                this.LayerSelectionPage.Description = value;
            }
        }

        public string Summary
        {
            set
            {
                this.summaryPage.SummaryText = value;
            }
        }

        #endregion

        /// <summary>
        /// Forwards selection of the Cvds page; no subscriber means no action.
        /// </summary>
        private void CvdSelectionPageSelecting(object arg1, WizardEventArgs arg2)
        {
            if (this.ShowingCvdsSelectionPage != null)
            {
                this.ShowingCvdsSelectionPage();
            }
        }

        private void BiSelectionPageSelecting(object arg1, WizardEventArgs arg2)
        {
            if (this.ShowingAppLayerSelectionPage != null)
            {
                this.ShowingAppLayerSelectionPage();
            }
        }

        /// <summary>
        /// Gif visibility on the validation control is set before subscribers are notified, and it
        /// is set whether or not anyone is subscribed.
        /// </summary>
        private void BiAssignmentValidationPageSelecting(object arg1, WizardEventArgs arg2)
        {
            LoadingHelper.SetGifsVisibility(this.biValidationControl);
            if (this.ShowingBiAssignmentValidationPage != null)
            {
                this.ShowingBiAssignmentValidationPage();
            }
        }

        /// <summary>
        /// Subscribers typically respond by setting Summary, which writes into the summary page
        /// being shown.
        /// </summary>
        private void SummaryPageSelecting(object arg1, WizardEventArgs arg2)
        {
            if (this.ShowingSummaryPage != null)
            {
                this.ShowingSummaryPage();
            }
        }

        /// <summary>
        /// The title text is stored on the wizard control rather than on the window, so reads and
        /// writes go through it.
        /// </summary>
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
        /// Reaches through the app layer control's properties control; it is the same license key
        /// control the app layer page displays.
        /// </summary>
        public ILicenseKeyControl LicenseKeyControl
        {
            get
            {
                return appLayerSelectionControl.biPropertiesControl.LicenseKeyControl;
            }
        }
    }
}

/*
 * A WPF wizard window that holds a base-layer selection control and an app-layer selection control
 * and hands them to callers through interface-typed properties. On initialization it sets up the
 * wizard's cancel and finish actions, limits the base-layer control to single selection and loads
 * the app-layer control's loading animation. When the app-layer page is being selected it raises
 * ShowingAppLayerSelectionPage, so subscribers can fill that page. On closing it releases the
 * animation resources before normal closing continues.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Management.Wpf.Controls;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Wizards;
using Management.ClientCommon.Windows;
using Ralsalia.Management.Common;
using System.Windows.Markup;

namespace Management.Wpf.Wizards
{
    /// <summary>
    /// Interaction logic for ProgramsDiffWizard.xaml
    /// </summary>
    public partial class ProgramsDiffWizard : IProgramFileDiffWizard, IManagementWindow
    {
        public ProgramsDiffWizard()
        {
            InitializeComponent();
        }

        protected override IWizard Wizard
        {
            get { return wizard; }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            BindWizardCancelFinishActions();
            // Only one base-layer item can be chosen at a time.
            baseLayerSelectionControl.SelectionMode = System.Windows.Controls.SelectionMode.Single;
            LoadingHelper.LoadGifsFromResource(appLayerSelectionControl.pictureBoxLoadingNormal);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Animations and picture hosts are released before the base close handling runs.
            baseLayerSelectionControl.CloseAnimations();
            appLayerSelectionControl.loadingFilteredPictureHost.Dispose();
            appLayerSelectionControl.pictureBoxLoadingNormal.Dispose();
            base.OnClosing(e);
        }

        public IBISelectionOrUseCurrentControl BaseLayerSelectionControl
        {
            get { return baseLayerSelectionControl; }
        }

        public IAppLayerSelectionControl AppLayerSelectionControl
        {
            get
            {
                return appLayerSelectionControl;
            }
        }

        public string WindowTitleBaseText
        {
            // The title text is kept on the wizard object, not on this window.
            get { return wizard.WindowTitleBaseText; }
            set { wizard.WindowTitleBaseText = value; }
        }

        public event Action ShowingAppLayerSelectionPage;

        public void SetAppPropertiesControlDetails(BaseImageInfo info,
                                                   MachineInventory inventory)
        {
            appLayerSelectionControl.biPropertiesControl.BaseImage = info;
            // A null inventory leaves any inventory already set in place, while the base image is
            // always assigned, even when null.
            if (inventory != null)
            {
                appLayerSelectionControl.biPropertiesControl.Inventory = inventory;
            }
        }

        public ILicenseKeyControl LicenseKeyControl
        {
            get
            {
                return appLayerSelectionControl.biPropertiesControl.LicenseKeyControl;
            }
        }

        private void AppLayerSelectionPageSelecting(object arg1, WizardEventArgs arg2)
        {
            // Copying the delegate first means a subscriber removed between the null check and the
            // call cannot cause a NullReferenceException.
            var binding = ShowingAppLayerSelectionPage;
            if (binding != null)
            {
                binding();
            }
        }

        #region IManagementWindow Members

        /// <summary>
        /// These explicit members pass straight to the Window's own methods, so code holding only
        /// IManagementWindow can show, close and watch this window.
        /// </summary>
        bool? IManagementWindow.ShowDialog()
        {
            return ShowDialog();
        }

        void IManagementWindow.Close()
        {
            Close();
        }

        event CancelEventHandler IManagementWindow.Closing
        {
            add
            {
                Closing += value;
            }
            remove
            {
                Closing -= value;
            }
        }

        #endregion
    }
}

/*
 * Exposes a force-upload wizard's CVD list, restore validation control and summary page as
 * interfaces, and reports user actions back through two events. ShowingSummaryPage fires when the
 * summary page is being selected. CvdListContentChangeRequest fires when the archive checkbox
 * changes. Init must be called first, and it leaves the restore options hidden.
 */
using System;
using System.Windows;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Wizards;

namespace Management.Wpf.Wizards
{
    public partial class ForceUploadWizard : IForceUploadWizard
    {
        public IDataListContainerControl CvdListViewControl
        {
            get { return cvdListControl; }
        }

        protected override IWizard Wizard
        {
            get { return wizard; }
        }

        public event Action ShowingSummaryPage;
        public event Action<bool> CvdListContentChangeRequest;

        public IRestoreValidationControl RestoreValidationControl
        {
            get
            {
                return restoreControl;
            }
        }

        public void Init()
        {
            InitializeComponent();
            BindWizardCancelFinishActions();
            restoreControl.HideRestoreOptions();
        }

        public string Caption
        {
            set
            {
                // Sets the base text the wizard uses for its window title.
                wizard.WindowTitleBaseText = value;
            }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // The list's loading animation is loaded here, once the XAML-created children exist.
            LoadingHelper.LoadGifsFromResource(cvdListControl.pictureBoxLoadingNormal);
        }

        private void SummaryPageSelecting(object arg1, WizardEventArgs arg2)
        {
            if (ShowingSummaryPage != null)
            {
                ShowingSummaryPage();
            }
        }

        public void CloseAnimations()
        {
            // Only the list's picture host is disposed here.
            cvdListControl.loadingFilteredPictureHost.Dispose();
        }

        private void ShowArhiveCheckBoxChanged(object sender, RoutedEventArgs e)
        {
            if (CvdListContentChangeRequest != null)
            {
                // A checkbox in the indeterminate (null) state counts as unchecked, so subscribers
                // always get true or false.
                CvdListContentChangeRequest(DeviceNameBut.IsChecked ?? false);
            }
        }

        public string Summary
        {
            get { return summaryPage.SummaryText; }
            set { summaryPage.SummaryText = value; }
        }
        System.Nullable<bool> Management.ClientCommon.Windows.IManagementWindow.ShowDialog() { return ShowDialog(); }
        void Management.ClientCommon.Windows.IManagementWindow.Close() { Close(); }
        event System.ComponentModel.CancelEventHandler Management.ClientCommon.Windows.IManagementWindow.Closing { add { Closing += value; } remove { Closing -= value; } }
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using Management.ClientCommon;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Wizards;
using Management.Wpf.Controls;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Management.Wpf.Wizards
{
    /// <summary>
    /// Turns pending devices into desktops (or into a reference desktop): the devices (picked or by
    /// filter), the kind of reference desktop, the policy, the volume, the base layer (or none)
    /// and the app layers, licence keys, the validations and the summary.
    /// </summary>
    public class AssignNewCvdWizard : WizardWindow, IAssignNewCvdWizard
    {
        private Wizard wizard;
        private TextBlock pendingListError;
        private DataListMiniControl pendingListControl;
        private DataListMiniControl filterPendingListControl;
        private RadioButton newReferenceCvd;
        private RadioButton forAppLayerCapture;
        private DataListMiniControl policyListControl;
        private VolumeChooserControl volumeChooserControl;
        private BISelectionOrUseCurrentControl biSelectionControl;
        private BIPropertiesControl biPropertiesControl;
        private AppLayerSelectionControl appLayerSelectionControl;
        private LicenseKeyControl licenseKeyControl;
        private BIValidationControl biValidationControl;
        private BIAssignmentValidationPage biAssignmentValidationPage;
        private CompatibilityValidationControl appLayerCaptureValidationControl;
        private SummaryPage summaryPage;

        protected override IWizard Wizard
        {
            get { return wizard; }
        }

        /// <summary>
        /// Builds the pages; the presenter calls it before it touches any control.
        /// </summary>
        public void Init()
        {
            pendingListError = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            pendingListControl = new DataListMiniControl();
            DockPanel.SetDock(pendingListError, Dock.Top);
            filterPendingListControl = new DataListMiniControl();
            newReferenceCvd = new RadioButton { GroupName = "RefCvdType", Content = ManagementStrings.CreateANewReferenceCvd(), IsChecked = true };
            forAppLayerCapture = new RadioButton { GroupName = "RefCvdType", Content = ManagementStrings.CaptureAppLayer() };
            newReferenceCvd.Checked += RefCvdTypeChanged;
            forAppLayerCapture.Checked += RefCvdTypeChanged;
            policyListControl = new DataListMiniControl();
            volumeChooserControl = new VolumeChooserControl();
            biSelectionControl = new BISelectionOrUseCurrentControl();
            biPropertiesControl = new BIPropertiesControl();
            DockPanel.SetDock(biPropertiesControl, Dock.Bottom);
            appLayerSelectionControl = new AppLayerSelectionControl();
            licenseKeyControl = new LicenseKeyControl();
            biValidationControl = new BIValidationControl();
            appLayerCaptureValidationControl = new CompatibilityValidationControl();
            summaryPage = new SummaryPage();

            var biSelectionPage = new BISelectionPage { Content = new DockPanel { Children = { biPropertiesControl, biSelectionControl } } };
            biSelectionControl.BITypeSelectionChanged += () =>
            {
                if (BITypeSelectionChanged != null)
                    BITypeSelectionChanged(biSelectionPage);
            };
            var layerSelectionPage = new LayerSelectionPage { Content = appLayerSelectionControl };
            layerSelectionPage.Selecting += (sender, e) => Raise(ShowingAppLayerSelectionPage);
            biAssignmentValidationPage = new BIAssignmentValidationPage { Content = biValidationControl };
            biAssignmentValidationPage.Selecting += (sender, e) => Raise(SelectingBIAssignmentValidationPage);

            wizard = new Wizard();
            wizard.Pages.Add(new PendingSelectionPage { Content = new DockPanel { Children = { pendingListError, pendingListControl } } });
            wizard.Pages.Add(new FilterPendingSelectionPage { Content = filterPendingListControl });
            wizard.Pages.Add(new RefCvdCreationTypeSelectionPage { Content = new StackPanel { Children = { newReferenceCvd, forAppLayerCapture } } });
            wizard.Pages.Add(new UploadPolicySelectionPage { Content = policyListControl });
            wizard.Pages.Add(new VolumeSelectionPage { Content = volumeChooserControl });
            wizard.Pages.Add(biSelectionPage);
            wizard.Pages.Add(layerSelectionPage);
            wizard.Pages.Add(new LicenseKeyPage { Content = licenseKeyControl });
            wizard.Pages.Add(biAssignmentValidationPage);
            wizard.Pages.Add(new AssignmentValidationPage { Content = appLayerCaptureValidationControl });
            wizard.Pages.Add(summaryPage);
            Content = wizard;
            BindWizardCancelFinishActions();
        }

        private static void Raise(Action handler)
        {
            if (handler != null)
                handler();
        }

        private void RefCvdTypeChanged(object sender, RoutedEventArgs e)
        {
            Raise(CreateRefCvdTypeSelectionChanged);
        }

        public event PageEventHandler BITypeSelectionChanged;

        public event Action CreateRefCvdTypeSelectionChanged;

        public event Action SelectingBIAssignmentValidationPage;

        public event Action ShowingAppLayerSelectionPage;

        /// <summary>"Don't use a base layer" is chosen.</summary>
        public bool UseNoBI
        {
            get { return biSelectionControl.UseCurrentLayerChecked; }
            set { biSelectionControl.UseCurrentLayerChecked = value; }
        }

        public bool UseForAppLayerCapture
        {
            get { return forAppLayerCapture.IsChecked == true; }
            set
            {
                forAppLayerCapture.IsChecked = value;
                newReferenceCvd.IsChecked = !value;
            }
        }

        public string Summary
        {
            get { return summaryPage.SummaryText; }
            set { summaryPage.SummaryText = value; }
        }

        /// <summary>A message above the pending devices; an empty one hides it.</summary>
        public string PendingListViewErrorMessage
        {
            set
            {
                pendingListError.Text = value;
                pendingListError.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public IDataListContainerControl PendingListViewControl
        {
            get { return pendingListControl; }
        }

        public IDataListContainerControl FilterPendingListControl
        {
            get { return filterPendingListControl; }
        }

        public IDataListContainerControl BaseImageListViewControl
        {
            get { return biSelectionControl.BaseImageListViewControl; }
        }

        public IDataListContainerControl PolicyListViewControl
        {
            get { return policyListControl; }
        }

        public bool BIListEnable
        {
            set { ((UIElement)biSelectionControl.BaseImageListViewControl).IsEnabled = value; }
        }

        /// <summary>Capture of an app layer is offered only for a single connected device.</summary>
        public bool AppLayerCaptureEnable
        {
            set
            {
                forAppLayerCapture.IsEnabled = value;
                if (!value)
                    forAppLayerCapture.IsChecked = false;
            }
        }

        public void CloseAnimations()
        {
            pendingListControl.CloseAnimations();
            filterPendingListControl.CloseAnimations();
            policyListControl.CloseAnimations();
        }

        public void SetBIPropertiesControlDetails(BaseImageInfo info, MachineInventory inventory)
        {
            biPropertiesControl.BaseImage = info;
            if (inventory != null)
                biPropertiesControl.Inventory = inventory;
        }

        public IAssignValidationControl AssignValidationControl
        {
            get { return biValidationControl; }
        }

        public ICompatibilityValidationControl AppLayerCaptureValidationControl
        {
            get { return appLayerCaptureValidationControl; }
        }

        public IBIAssignmentValidationPage AssignValidationPage
        {
            get { return biAssignmentValidationPage; }
        }

        public IListSelectionControl VolumeSelectionControl
        {
            get { return volumeChooserControl; }
        }

        public IBISelectionOrUseCurrentControl BISelectionOrUseCurrentControl
        {
            get { return biSelectionControl; }
        }

        public IAppLayerSelectionControl AppLayerSelectionControl
        {
            get { return appLayerSelectionControl; }
        }

        public ILicenseKeyControl LicenseKeyControl
        {
            get { return licenseKeyControl; }
        }
    }
}

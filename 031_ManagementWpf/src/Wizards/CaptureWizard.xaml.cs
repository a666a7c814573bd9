/*
 * A wizard window exposes its pages and controls through ICaptureWizard, so outside logic can fill
 * lists, read choices and react to events. The constructor does not call InitializeComponent; Init
 * does, so Init must run before any XAML-named control or page is touched. The window's Loaded
 * event is forwarded as OnLoad, and base image radio changes are forwarded as
 * BITypeSelectionChanged.
 */
using System;
using System.Collections.Generic;
using Management.ClientCommon;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon.Controls;
using Management.ClientCommon.Wizards;
using Management.ClientCommon.Windows;


namespace Management.Wpf.Wizards
{
    public partial class CaptureWizard : WizardWindow, ICaptureWizard
    {
        protected override IWizard Wizard
        {
            get { return wizard; }
        }

        public event PageEventHandler BITypeSelectionChanged;
        public event Action OnLoad;


        private void InvokeOnLoad(object sender, System.Windows.RoutedEventArgs routedEventArgs)
        {
            // Copying the delegate to a local means a handler that unsubscribes between the check
            // and the call cannot cause a NullReferenceException.
            Action handler = OnLoad;
            if (handler != null) handler();
        }

        public IDataListContainerControl ReferenceCVDListViewControl
        {
            get { return ReferenceCVDListControl; }
        }

        public CaptureWizard()
        {
            // Only hooks Loaded; the XAML elements are not created until Init runs.
            this.Loaded += InvokeOnLoad; 
        }

        public void InitDevicePropertiesControl(ContainerInfo container, ContainerCharacteristics characteristics, AgentInformation agentInformation, bool showProgramFiles, IList<AdGroupInfo> groupList)
        {
            DevicePropsControl.Init(container, characteristics, agentInformation, showProgramFiles, groupList);
        }

        public void SetTitle(string title)
        {
            // The same title goes to both the window title base text and the capture page caption.
            wizard.WindowTitleBaseText = title;
            capturePage.Caption = title;
        }

        public IDataListContainerControl PendingListViewControl
        {
            get { return PendingDeviceListControl; }
        }

        public IDataListContainerControl UploadPolicyListViewControl
        {
            get { return UploadPolicyListControl; }
        }

        public IDataListContainerControl BaseImageListViewControl
        {
            get { return BaseImageListControl; }
        }

        public ICompatibilityValidationControl CompatibilityValidationControl
        {
            get { return validationControl; }
        }

        public ILicenseKeyControl LicenseKeyControl
        {
            get { return licenseKeyControl; }
        }

        public void Init()
        {
            InitializeComponent();
            BindWizardCancelFinishActions();
            // The base image list starts disabled; BIButtonChanged enables it while the use-list
            // radio button is checked.
            BaseImageListControl.IsEnabled = false;
        }

        public ICaptureLayerControl CaptureLayerControl
        {
            get { return CaptureBIControl; }
        }

        public void ShowCommitError(string error)
        {
            CaptureBIControl.WarningLine.Text = error;
            // Next is enabled only when the capture control reports OK and the error is null or
            // empty; for example, "" with OK true enables it, while any text disables it.
            capturePage.NextButtonEnabled =CaptureBIControl.OkButtonEnabled() &&  string.IsNullOrEmpty(error);
        }

        public bool LayerNameDuplicate { get; set; }

        /// <summary>
        /// The null checks cover a call that arrives before the list control or its ListView
        /// exists.
        /// </summary>
        private void BIButtonChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (BITypeSelectionChanged != null)
                BITypeSelectionChanged(biSelectionPage);

            if (BaseImageListControl != null && BaseImageListControl.ListView != null)
                BaseImageListControl.IsEnabled = useBIList.IsChecked.Value;
        }

        public bool UseEmptyBI
        {
            get { return emptyBI.IsChecked.Value; }
            set { emptyBI.IsChecked = value; }
        }

        public string Summary
        {
            get
            {
                return SummaryPage.SummaryText;
            }
            set
            {
                SummaryPage.SummaryText = value;
            }
        }

        public bool UseExistingCVD()
        {
            return useExistingCVDRadioButton.IsChecked.Value;
        }

        public DevicePropsControl DevicePropertiesControl
        {
            get { return DevicePropsControl; }
        }

        public void SetCreateReferenceCvd()
        {
            referenceCVDRadioButton.IsChecked = true;
        }
    }
}

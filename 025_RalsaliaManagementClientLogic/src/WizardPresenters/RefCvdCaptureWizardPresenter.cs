/*
 * Runs a wizard that captures a base or app layer from an existing reference CVD. Each page's
 * preview event is sent to the matching setup routine from the base capture presenter. The
 * constructor attaches the event handlers and OnClose detaches the same set, so the two lists must
 * stay in step. For app layers, the review page loads the CVD container's installed programs once.
 * The capture page then uses that list to fill in a default layer name and description.
 */
using System;
using System.ComponentModel;
using System.Text;
using Management.ClientCommon;
using Ralsalia.Common;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Wizards;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.ClientLogic.Presentation;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    public class RefCvdCaptureWizardPresenter : BaseCaptureWizardPresenter, IRefCvdCaptureWizardPresenter
    {
        private readonly IRefCvdCaptureWizard refCvdCaptureWizard;
        private readonly ManagementCvdInfo cvd;
        private readonly bool invokedFromTask;
        private readonly IDeviceWakeupAndWaitPresenter recordedAppsRefreshControl;
        /// <summary>
        /// Set once the review page has started loading the inventory, so revisiting that page does
        /// not query the container again or show the wake-up control again.
        /// </summary>
        private bool recordedAppsInitialized;

        public RefCvdCaptureWizardPresenter(string serverIp, IManagementSnapin snapin, IManagementApi api, 
            IRefCvdCaptureWizard wizard, ManagementCvdInfo cvd, LayerType layerType, bool invokedFromTask)
            : base(serverIp, snapin, wizard, api, layerType)
        {
            this.cvd = cvd;
            this.invokedFromTask = invokedFromTask;
            this.refCvdCaptureWizard = wizard;
            // Shown while the container's characteristics are fetched for the review page; it is
            // given the container id there.
            recordedAppsRefreshControl = ClientEnvironment.CreateDeviceWakeupAndWaitPresenter(serverIp, snapin, api);
            recordedAppsInitialized = false;

            wizard.PreviewPage += PreviewPage;
            wizard.Init();
            // The recorded-apps review only applies to app layers, so a base capture skips that
            // page.
            wizard.SetPageEnabled<IReviewRecordedAppsPage>(layerType == LayerType.App);
            wizard.SetTitle(layerType == LayerType.Base ? ManagementStrings.CaptureBaseLayer() : ManagementStrings.CaptureAppLayer());
            InitLicenseKeyPresenter();

            wizard.CompatibilityValidationControl.EnableRefresh();                                 
            wizard.CompatibilityValidationControl.RefreshClicked += OnRefreshClicked;
            // The same control instance is used in OnClose to unsubscribe, so it must be assigned
            // before the handlers below are attached.
            captureLayerControl = wizard.CaptureLayerControl;
            captureLayerControl.ValidateOkButton += CaptureLayerControlValidateOkButton;                        
            captureLayerControl.OnLayerNameChanged += CaptureLayerControlOnLayerNameChanged;            
            captureLayerControl.OnLayerSelectionChanged += NeedToReloadLicenseKeys;

            wizard.Closing += OnClose;
        }

        /// <summary>
        /// Any subscription added to the constructor needs a matching removal here, or the wizard's
        /// controls keep calling into this presenter.
        /// </summary>
        private void OnClose(object sender, CancelEventArgs e)
        {
            wizard.PreviewPage -= PreviewPage;
            captureLayerControl.ValidateOkButton -= CaptureLayerControlValidateOkButton;
            captureLayerControl.OnLayerNameChanged -= CaptureLayerControlOnLayerNameChanged;
            captureLayerControl.OnLayerSelectionChanged -= NeedToReloadLicenseKeys;
            wizard.Closing -= OnClose;
            wizard.CompatibilityValidationControl.RefreshClicked -= OnRefreshClicked;
        }

        protected override void CommitWizard()
        {
            HandleCaptureExistingCvd(cvd.PvdId, invokedFromTask);
        }

        private void PreviewPage(IWizardPage page)
        {
            if (page.Is<IReviewRecordedAppsPage>())
            {               
                InitReviewRecordedAppsPage(page, cvd);
            }
            else if (page.Is<ICapturePage>())
            {                
                PrepopulateAppLayerDetails();
                InitCaptureControl();
                InitCapturePage(page);
            }
            else if (page.Is<IAssignmentValidationPage>())
            {                
                InitAssignmentValidationPage(page, cvd.ContainerId);
            }
            else if (page.Is<ILicenseKeyPage>())
            {                
                InitLicenseKeyPage(page, cvd.ContainerId);
            }
            else if (page.Is<ISummaryPage>())
            {
                InitSummaryPage();
            }            
        }

        private void PrepopulateAppLayerDetails()
        {            
            // An enabled OK button means the capture control already accepts the current details,
            // so they are not overwritten.
            if (captureLayerControl != null && captureLayerControl.OkButtonEnabled())
            {                
                return;
            }
             
            MachineInventory inventory = refCvdCaptureWizard.ProgramListControl.GetMachineInventory();

            // With no listed programs, the name and description are left as they are.
            if (inventory != null && inventory.AddRemovePrograms != null && inventory.AddRemovePrograms.Length > 0)
            {
                captureLayerControl.LayerName = inventory.AddRemovePrograms[0].DisplayName;
                captureLayerControl.LayerDescription = BuildLayerDescription(inventory.AddRemovePrograms);
            }
        }

        private static string BuildLayerDescription(AddRemoveProgram[] addRemovePrograms)
        {
            // Example: a single program "Editor" at version "2.1" gives "Editor 2.1". Several
            // programs give a heading line and then one "name version" line for each program.
            if (addRemovePrograms.Length == 1)
            {
                return string.Format("{0} {1}", addRemovePrograms[0].DisplayName, addRemovePrograms[0].DisplayVersion);
            }
            StringBuilder descrBuilder = new StringBuilder();
            descrBuilder.Append(ManagementStrings.CapturedApplications()).AppendLine();
            foreach (AddRemoveProgram item in addRemovePrograms)
            {
                descrBuilder.Append(item.DisplayName).Append(' ').Append(item.DisplayVersion).AppendLine();
            }
            return descrBuilder.ToString();
        }

        protected override ContainerId GetContainerId()
        {
            return cvd.ContainerId;
        }

        private void InitReviewRecordedAppsPage(IWizardPage page, ManagementCvdInfo selectedCvd)
        {
            // A base layer, or a second visit to the page, returns at once.
            if (recordedAppsInitialized || layerType != LayerType.App)
            {
                return;
            }

            recordedAppsInitialized = true;

            recordedAppsRefreshControl.SetContainerId(selectedCvd.ContainerId);
            refCvdCaptureWizard.ProgramListControl.ShowSecurityProducts(false);
            refCvdCaptureWizard.ProgramListControl.Selectable = false;

            // The first delegate is empty. All the loading is in the second: it shows the wake-up
            // control, fetches the container's characteristics, and fills the program list and
            // security products.
            ASyncInvoke(() => { }, () =>
            {
                recordedAppsRefreshControl.Show(wizard);                
                var containerCharacteristics = api.GetContainerCharacteristics(selectedCvd.ContainerId);
                refCvdCaptureWizard.ProgramListControl.SetMachineInventory(containerCharacteristics.MachineInventory);                
                refCvdCaptureWizard.ProgramListControl.SetSecurityProducts(cvd.SecurityProducts);
            });
        }

        protected override void InitSummaryIntro()
        {
            wizard.Summary = ManagementStrings.ALayerWillBeCapturedFromAnExistingReferenceCvd() + Environment.NewLine + ManagementStrings.CvdWithColon();
            // The CVD name goes through ShortenString and follows the "CVD:" label on the
            // summary's second line.
            wizard.Summary += ShortenString(cvd.Name);
        }
    }
}

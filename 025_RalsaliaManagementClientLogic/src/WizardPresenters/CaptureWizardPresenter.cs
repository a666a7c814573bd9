/*
 * Drives a wizard that captures a base layer, either from a new reference CVD built on a device or
 * from an already existing reference CVD. The constructor creates four list subviews through the
 * subview strategy and attaches handlers for page preview, list selection, layer control and
 * closing events. OnClose closes those four presenters and detaches the same handlers. While the
 * user moves through the wizard, PreviewPage prepares each page as it comes up and the selection
 * handlers re-validate pages with an OK or Error status. CommitWizard then runs the capture's API
 * calls through ASyncInvoke.
 */
namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    using global::Management.ClientCommon;
    using global::Management.ClientCommon.Presenters;
    using global::Management.ClientCommon.Views;
    using global::Management.ClientCommon.Wizards;

    using Ralsalia.Common;
    using Ralsalia.Common.Filter;
    using Ralsalia.Common.SerializedObjects;
    using Ralsalia.Management.ClientLogic.Presentation;
    using Ralsalia.Management.ClientLogic.Views;
    using Ralsalia.Management.Common;

    public class CaptureWizardPresenter : BaseCaptureWizardPresenter, ICaptureWizardPresenter
    {
        /// <summary>
        /// The same wizard instance as the base class receives, kept typed as ICaptureWizard for
        /// the capture-specific members used here, such as UseExistingCVD, UseEmptyBI and
        /// SetPageEnabled.
        /// </summary>
        private readonly ICaptureWizard captureWizard;

        /// <summary>
        /// Optional device chosen before the wizard opened; when it is non-null it takes the place
        /// of the pending list selection in GetSelectedContainer and HandleCaptureNewReferenceCvd.
        /// </summary>
        private readonly ContainerInfo sourceDevice;

        /// <summary>
        /// Message passed with every validation of the base layer page, for both the OK and the
        /// Error status.
        /// </summary>
        private readonly string biListDesc = ManagementStrings.PleaseSelectABaseLayerBeforeCapture();

        private readonly ISimpleCVDListView referenceCVDListView;

        private readonly ISimpleDeviceListView pendingDeviceListView;

        private readonly ISimplePolicyListView uploadPoliciesListView;

        private readonly ISimpleBIListView baseImageListView;

        private readonly IPresenter pendingDeviceListPresenter;

        private readonly IPresenter baseImageListPresenter;

        private readonly IPresenter uploadPoliciesListPresenter;

        private readonly IPresenter referenceCvdListPresenter;

        public CaptureWizardPresenter(
            string serverIp, IManagementSnapin snapin, ICaptureWizard wizard, IManagementApi api, ContainerInfo container) : base(serverIp, snapin, wizard, api, LayerType.Base)
        {
            this.captureWizard = wizard;
            this.sourceDevice = container;
            wizard.OnLoad += this.SetSourceDevice;
            this.wizard.PreviewPage += new PageEventHandler(this.PreviewPage);
            this.wizard.Init();
            this.InitLicenseKeyPresenter();
            this.wizard.CompatibilityValidationControl.EnableRefresh();
            this.wizard.CompatibilityValidationControl.RefreshClicked += this.OnRefreshClicked;
            this.wizard.SetTitle(ManagementStrings.CaptureBaseLayer());

            // Each call creates, initializes and shows a list view in the wizard's control and
            // writes its presenter into a readonly field through out, which the language allows
            // only inside a constructor.
            this.pendingDeviceListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimplePendingDeviceListView, ISimpleDeviceListView, ContainerInfo>(wizard.PendingListViewControl, out this.pendingDeviceListPresenter, this.Snapin, serverIp);
            this.baseImageListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleBaseLayerListView, ISimpleBIListView, BaseImageInfo>(wizard.BaseImageListViewControl, out this.baseImageListPresenter, this.Snapin, serverIp);
            this.uploadPoliciesListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleDataOnlyPolicyListView, ISimplePolicyListView, PolicyInfo>(wizard.UploadPolicyListViewControl, out this.uploadPoliciesListPresenter, this.Snapin, serverIp);
            this.referenceCVDListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleReferenceCvdListView, ISimpleCVDListView, ManagementCvdInfo>(wizard.ReferenceCVDListViewControl, out this.referenceCvdListPresenter, this.Snapin, serverIp);

            // Stores the wizard's layer control in the inherited field;
            // HandleCaptureNewReferenceCvd later reads the layer name, version, description and
            // BIID from it.
            this.captureLayerControl = this.wizard.CaptureLayerControl;
            this.captureLayerControl.ValidateOkButton += this.CaptureLayerControlValidateOkButton;
            this.captureLayerControl.OnLayerNameChanged += this.CaptureLayerControlOnLayerNameChanged;

            // A change of layer selection flags the license keys for reload.
            this.captureLayerControl.OnLayerSelectionChanged += this.NeedToReloadLicenseKeys;

            wizard.BITypeSelectionChanged += this.BITypeSelectionChanged;
            this.pendingDeviceListView.SelectionChanged += this.PendingListSelectionChanged;
            this.uploadPoliciesListView.SelectionChanged += this.PolicyListSelectionChanged;
            this.baseImageListView.SelectionChanged += this.BIListSelectionChanged;
            this.referenceCVDListView.SelectionChanged += this.ReferenceListSelectionChanged;

            // OnClose detaches this handler itself, along with every handler attached above.
            this.wizard.Closing += this.OnClose;

            ((ISimpleDeviceListPresenter)this.pendingDeviceListPresenter).SetApplicationFilter(GetOsFilter());
        }

        /// <summary>
        /// Runs on wizard load and does nothing without a preselected device. With one, it sets the
        /// wizard to create a reference CVD and disables the capture type, pending selection,
        /// device properties and reference CVD pages, since the device is already fixed.
        /// </summary>
        public void SetSourceDevice()
        {
            if (this.sourceDevice == null)
            {
                return;
            }
            this.captureWizard.SetCreateReferenceCvd();
            this.captureWizard.SetPageEnabled<ICaptureTypeSelectionPage>(false);
            this.captureWizard.SetPageEnabled<IPendingSelectionPage>(false);
            this.captureWizard.SetPageEnabled<IDevicePropsPage>(false);
            this.captureWizard.SetPageEnabled<IReferenceCVDSelectionPage>(false);
        }

        /// <summary>
        /// Closes the four list presenters and removes each handler the constructor attached, in
        /// any order, so the closed wizard no longer calls into this presenter.
        /// </summary>
        private void OnClose(object sender, CancelEventArgs e)
        {
            this.pendingDeviceListPresenter.Close();
            this.baseImageListPresenter.Close();
            this.uploadPoliciesListPresenter.Close();
            this.referenceCvdListPresenter.Close();
            this.wizard.PreviewPage -= this.PreviewPage;
            this.captureWizard.OnLoad -= this.SetSourceDevice;
            this.captureLayerControl.ValidateOkButton -= this.CaptureLayerControlValidateOkButton;
            this.captureLayerControl.OnLayerNameChanged -= this.CaptureLayerControlOnLayerNameChanged;
            this.captureLayerControl.OnLayerSelectionChanged -= this.NeedToReloadLicenseKeys;
            this.captureWizard.BITypeSelectionChanged -= this.BITypeSelectionChanged;
            this.pendingDeviceListView.SelectionChanged -= this.PendingListSelectionChanged;
            this.uploadPoliciesListView.SelectionChanged -= this.PolicyListSelectionChanged;
            this.baseImageListView.SelectionChanged -= this.BIListSelectionChanged;
            this.referenceCVDListView.SelectionChanged -= this.ReferenceListSelectionChanged;
            this.wizard.CompatibilityValidationControl.RefreshClicked -= this.OnRefreshClicked;
            this.wizard.Closing -= this.OnClose;
        }

        protected override void CommitWizard()
        {
            // A preselected source device always takes the new reference CVD path, whatever
            // UseExistingCVD returns; the existing path needs at least one selected reference CVD,
            // or indexing [0] throws.
            if (this.sourceDevice == null && this.captureWizard.UseExistingCVD())
            {
                this.HandleCaptureExistingCvd(this.referenceCVDListView.GetSelectedDomainObjects()[0].PvdId, false);
            }
            else
            {
                this.HandleCaptureNewReferenceCvd();
            }
        }

        /// <summary>
        /// Every input is read from the controls before ASyncInvoke, so the background lambda works
        /// only on captured values.
        /// </summary>
        private void HandleCaptureNewReferenceCvd()
        {
            PolicyIdentifier policyId = this.uploadPoliciesListView.GetSelectedDomainObjects()[0].PolicyIdentifier;
            BaseImageInfo baseImage = this.RetrieveBI();
            string name = this.captureLayerControl.LayerName;
            string version = this.captureLayerControl.LayerVersion;
            string description = this.captureLayerControl.LayerDescription;
            int? biId = this.captureLayerControl.BIID;
            // If the version text cannot be parsed, Parse throws here, before any API call is
            // made.
            ImageVersion baseImageVersion = ImageVersion.Parse(version);
            IList<LicenseKey> licenseKeys = this.wizard.LicenseKeyControl.GetAllLicenseKeys();
            // The preselected device wins; otherwise the first selected pending device is used.
            var container = this.sourceDevice ?? this.pendingDeviceListView.GetSelectedDomainObjects()[0];
            // With the empty base layer option, RetrieveBI returns null and an identifier with ID
            // -1 is sent instead.
            var biIdentifier = baseImage == null ? new ImageIdentifier { ID = -1 } : baseImage.BiIdentifier;

            this.ASyncInvoke(
                () =>
                    {
                        // The container is assigned to a new reference CVD first, then re-read so
                        // that its PvdId refers to that CVD before CaptureBaseLayer uses it.
                        this.api.AssignContainerToNewReferenceCvd(new List<ContainerId> { container.ContainerId }, policyId, biIdentifier, null, -1);
                        container = this.api.GetContainerInfo(container.ContainerId);
                        this.api.CaptureBaseLayer(container.PvdId, biId, baseImageVersion, name, description, licenseKeys);
                    },
                () =>
                    {
                        this.ShowGoToTasksViewMessage(ManagementStrings.CaptureBaseLayer());
                    },
                e =>
                    {
                        if (container.PvdId != null)
                        {
                            this.api.RemovePvds(new List<PvdId> { container.PvdId });
                        }
                        throw e;
                    });
        }

        private BaseImageInfo RetrieveBI()
        {
            // Returns null for the empty base layer option, otherwise the first selected base
            // layer.
            return this.captureWizard.UseEmptyBI ? null : this.baseImageListView.GetSelectedDomainObjects()[0];
        }

        /// <summary>
        /// Applies the same rule as BIListSelectionChanged and InitBIPage, but validates the page
        /// passed in rather than looking it up.
        /// </summary>
        private void BITypeSelectionChanged(IWizardPage page)
        {
            // base image selection or empty base image
            if (this.captureWizard.UseEmptyBI || this.baseImageListView.GetSelectedDomainObjects().Count > 0)
            {
                this.wizard.ValidatePage(WizardStatus.OK, page, this.biListDesc);
            }
            else
            {
                this.wizard.ValidatePage(WizardStatus.Error, page, this.biListDesc);
            }
        }

        private void ReferenceListSelectionChanged(IListView<ManagementCvdInfo> cvdListView)
        {
            this.SelectionChangedListPage(
                this.wizard.GetPage<IReferenceCVDSelectionPage>(), this.referenceCVDListView, ManagementStrings.PleaseSelectAReferenceCvd());
            // With an existing CVD, GetSelectedContainer reads this list, and the license key page
            // is built from that container.
            this.NeedToReloadLicenseKeys();
        }

        /// <summary>
        /// Always validates the base layer page looked up from the wizard; the sender argument is
        /// not used.
        /// </summary>
        private void BIListSelectionChanged(IListView<BaseImageInfo> biListView)
        {
            var status = WizardStatus.OK;
            if (!this.captureWizard.UseEmptyBI && this.baseImageListView.GetSelectedDomainObjects().Count == 0)
            {
                status = WizardStatus.Error;
            }
            this.wizard.ValidatePage(status, this.wizard.GetPage<IBISelectionPage>(), this.biListDesc);
        }

        private void PolicyListSelectionChanged(IListView<PolicyInfo> policyListView)
        {
            this.SelectionChangedListPage(this.wizard.GetPage<IUploadPolicySelectionPage>(), this.uploadPoliciesListView, ManagementStrings.PleaseSelectACvdPolicy());
        }

        private void PendingListSelectionChanged(IListView<ContainerInfo> deviceListView)
        {
            this.SelectionChangedListPage(this.wizard.GetPage<IPendingSelectionPage>(), this.pendingDeviceListView, ManagementStrings.PleaseSelectADeviceFromThePendingList());
        }

        /// <summary>
        /// Picks the setup for the page about to be shown by its type; only the first matching
        /// branch runs, and page types not listed get no setup here.
        /// </summary>
        private void PreviewPage(IWizardPage page)
        {
            if (page.Is<IPendingSelectionPage>())
            {
                this.InitPendingPage(page);
            }
            else if (page.Is<IUploadPolicySelectionPage>())
            {
                this.InitUploadPolicyPage(page);
            }
            else if (page.Is<IBISelectionPage>())
            {
                this.InitBIPage(page);
            }
            else if (page.Is<IReferenceCVDSelectionPage>())
            {
                this.InitReferenceCVDPage(page);
            }
            else if (page.Is<ICapturePage>())
            {
                // The capture control is prepared before the capture page that shows it.
                this.InitCaptureControl();
                this.InitCapturePage(page);
            }
            else if (page.Is<ISummaryPage>())
            {
                this.InitSummaryPage();
            }
            else if (page.Is<IDevicePropsPage>())
            {
                this.InitDevicePropsPage();
            }
            else if (page.Is<IAssignmentValidationPage>())
            {
                // Both pages are given the container resolved by GetSelectedContainer, so they
                // follow the device or CVD currently chosen.
                InitAssignmentValidationPage(page, GetSelectedContainer());
            }
            else if (page.Is<ILicenseKeyPage>())
            {
                InitLicenseKeyPage(page, GetSelectedContainer());
            }
        }

        private void InitDevicePropsPage()
        {
            // Without a pending device selection there is nothing to load, and the properties
            // control keeps its earlier contents.
            if (this.pendingDeviceListView.GetSelectedDomainObjects() == null || this.pendingDeviceListView.GetSelectedDomainObjects().Count == 0)
            {
                return;
            }
            var container = this.pendingDeviceListView.GetSelectedDomainObjects()[0];
            ContainerCharacteristics characteristics = null;
            AgentInformation agentInformation = null;
            IList<AdGroupInfo> groupList = null;

            // The three lookups run in the first lambda; the second fills the control only once
            // all three have completed.
            this.ASyncInvoke(
                () =>
                    {
                characteristics = this.api.GetContainerCharacteristics(container.ContainerId);
                agentInformation = this.api.GetContainerAgentInfo(container.ContainerId);
                        groupList = this.api.ListAdGroups(container.ContainerId);
                    },
                () =>
                    {
                        this.captureWizard.InitDevicePropertiesControl(container, characteristics, agentInformation, true, groupList);
                    });
        }

        private void InitReferenceCVDPage(IWizardPage page)
        {
            this.InitListPage(page, this.referenceCVDListView, ManagementStrings.PleaseSelectAReferenceCvd());
        }

        protected override ContainerId GetContainerId()
        {
            return this.GetSelectedContainer();
        }

        /// <summary>
        /// Resolution order: the preselected device first, then the first pending device for a new
        /// CVD, else the first selected reference CVD. For example, with no source device and
        /// UseExistingCVD false, the pending list's first item supplies the ID; an empty list at
        /// that point makes [0] throw.
        /// </summary>
        private ContainerId GetSelectedContainer()
        {
            if (this.sourceDevice != null) {
                return this.sourceDevice.ContainerId;
            }
            if (!this.captureWizard.UseExistingCVD())
            {
                return this.pendingDeviceListView.GetSelectedDomainObjects()[0].ContainerId;
            }
            else
            {
                return this.referenceCVDListView.GetSelectedDomainObjects()[0].ContainerId;
            }
        }

        private void InitPendingPage(IWizardPage page)
        {
            this.InitListPage(page, this.pendingDeviceListView, ManagementStrings.PleaseSelectADeviceFromThePendingList());
        }

        private void InitBIPage(IWizardPage page)
        {
            // The page starts Valid only when the empty base layer option is chosen or a base layer
            // is selected.
            this.wizard.ValidatePage(this.captureWizard.UseEmptyBI || this.baseImageListView.GetSelectedDomainObjects().Count > 0 ? WizardStatus.OK : WizardStatus.Error, page, this.biListDesc);
        }

        private void InitUploadPolicyPage(IWizardPage page)
        {
            this.InitListPage(page, this.uploadPoliciesListView, ManagementStrings.PleaseSelectACvdPolicy());
        }

        /// <summary>
        /// Builds one equality criterion per OS version from GetBadBiSupportOses and combines them
        /// with Nor, so a container matches only when its OS version equals none of them. For
        /// versions A and B, a container on A is filtered out of the pending list. The result is
        /// wrapped in And with no plain descriptions.
        /// </summary>
        private static FilterExpression GetOsFilter()
        {
            var osBadBi = OsVersionUtils.GetBadBiSupportOses();
            var criterias = osBadBi.Select(filteredOs => new FilterDescription(ElementProperties.CONTAINER_OS_VERSION, QueryFilterOperator.Eq, (int)filteredOs)).ToArray();
            var nor = FilterExpressions.Nor(criterias);

            return FilterExpressions.And(new FilterDescription[0], new FilterExpression[] { nor });
        }

        /// <summary>
        /// Builds the summary intro from the current choices. With an existing CVD it shows the
        /// chosen CVD name. Otherwise it shows the policy name, then a base layer line only when
        /// the empty base layer option is off. Names pass through ShortenString.
        /// </summary>
        protected override void InitSummaryIntro()
        {
            if (this.captureWizard.UseExistingCVD()) {
                this.captureWizard.Summary = ManagementStrings.ALayerWillBeCapturedFromAnExistingReferenceCvd() + Environment.NewLine
                          + ManagementStrings.CvdWithColon();
                this.captureWizard.Summary += ShortenString(this.referenceCVDListView.GetSelectedDomainObjects()[0].Name);
            }
            else
            {
                this.captureWizard.Summary = ManagementStrings.ALayerWillBeCapturedFromANewReferenceCvd();
                this.captureWizard.Summary += Environment.NewLine + ManagementStrings.CvdPolicyWithColon();
                this.captureWizard.Summary += ShortenString(this.uploadPoliciesListView.GetSelectedDomainObjects()[0].Name);
                if (!this.captureWizard.UseEmptyBI)
                {
                    this.captureWizard.Summary += Environment.NewLine + ManagementStrings.BaseLayerWithColon()
                                  + ShortenString(this.baseImageListView.GetSelectedDomainObjects()[0].Name);
                }
            }
        }
    }
}

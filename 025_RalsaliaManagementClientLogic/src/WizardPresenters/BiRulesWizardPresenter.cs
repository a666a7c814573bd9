/*
 * Runs a wizard that tests a layer rules draft. The user picks a base layer, optionally an app
 * layer, and a CVD from three list subviews, each with its own presenter. Page previews prepare
 * the list pages and the summary text, and any selection change clears earlier validation results.
 * Before the assignment validation page, the selected CVD and base image are checked together. On
 * commit the server is asked to test the draft with them, and OnClose then closes the
 * subpresenters and detaches the wizard handlers.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Wizards;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    public class BiRulesWizardPresenter : BaseWizardPresenter, IBiRulesWizardPresenter
    {
        private readonly IBiRulesWizard wizard;
        private readonly IManagementApi api;
        /// <summary>
        /// The draft under test; its name feeds the summary and its id the commit.
        /// </summary>
        private readonly BIRulesDetailsInfo biRules;
        private readonly ISimpleBIListView baseImageListView;
        private readonly ISimpleBIListView layerListView;
        private readonly ISimpleCVDListView cvdListView;

        private readonly IPresenter baseImagesPresenter;
        private readonly IPresenter layerPresenter;
        private readonly IPresenter cvdsPresenter;

        private readonly IValidationPageSupport validationPageSupport;
        /// <summary>
        /// Page descriptions passed to the list page helpers for the CVD, base layer and app layer
        /// pages.
        /// </summary>
        private readonly string cvdDesc = ManagementStrings.SelectCvdToUseForTestingLayerRules();
        private readonly string biDesc = ManagementStrings.SelectBaseLayerToUseForTestingLayerRulesDraft();
        private readonly string appDesc = ManagementStrings.SelectAppLayerToUseForTestingLayerRulesDraft();

        public BiRulesWizardPresenter(string serverIp, IManagementSnapin snapin, IBiRulesWizard wizard,
            IManagementApi api, BIRulesDetailsInfo rules)
            : base(serverIp, snapin, wizard)
        {
            biRules = rules;
            this.wizard = wizard;
            this.api = api;
            wizard.PreviewPage += OnPreviewPage;
            wizard.Init();
            // Both base image subviews share one type; the casts below make them differ by
            // filtering the first to LayerType.Base and the second to LayerType.App.
            baseImageListView =
                ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleBiListView, ISimpleBIListView, BaseImageInfo>(
                    wizard.BaseImageListViewControl, out baseImagesPresenter, snapin, serverIp);
            layerListView =
                ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleBiListView, ISimpleBIListView, BaseImageInfo>(
                    wizard.LayerListViewControl, out layerPresenter, snapin, serverIp);

            cvdListView =
                ClientEnvironment.InitSubviewStrategy().
                                  InitSubView<SimpleCvdListView, ISimpleCVDListView, ManagementCvdInfo>(
                                      wizard.CvdListViewControl, out cvdsPresenter, snapin, serverIp);

            baseImageListView.SelectionChanged += BaseLayerListViewSelectionChanged;
            layerListView.SelectionChanged += AppLayerListViewSelectionChanged;
            cvdListView.SelectionChanged += CvdListViewSelectionChanged;

            wizard.Closing += OnClose;
            wizard.LayerListSelectionControl.UseCurrentLayerText = ManagementStrings.NoAppLayer();
            wizard.LayerListSelectionControl.SelectLayerFromListText = ManagementStrings.SelectAppLayer();
            wizard.LayerListSelectionControl.BITypeSelectionChanged += BITypeSelectionChanged;
            wizard.SelectingBIAssignmentValidationPage += InitAssignmentValidationPage;
            
            ((ISimpleBiListPresenter) baseImagesPresenter).SetLayerType(LayerType.Base);
            ((ISimpleBiListPresenter) layerPresenter).SetLayerType(LayerType.App);

            // The page presenter is wrapped by validationPageSupport, which later runs validations
            // and is cleared whenever a selection changes.
            var pagePresenter = ClientEnvironment.CreateValidationPagePresenter(Snapin,
                                                                                serverIp, wizard.AssignValidationPage,
                                                                                wizard.AssignValidationControl);
            validationPageSupport =
                ClientEnvironment.CreateValidationPageSupport(serverIp, snapin, api, pagePresenter);
        }

        /// <summary>
        /// A new selection makes earlier validation results stale, so they are cleared first; the
        /// layer page is refreshed through InitLayerPage instead of the selection helper.
        /// </summary>
        private void ListSelectionChanged(IWizardPage page)
        {
            validationPageSupport.Clear();
            if (page.Is<IBISelectionPage>())
            {
                SelectionChangedListPage(page, baseImageListView, biDesc);
            }
            else if (page.Is<ILayerSelectionPage>())
            {
                InitLayerPage();
            }
            else if (page.Is<ICVDSelectionPage>())
            {
                SelectionChangedListPage(page, cvdListView, cvdDesc);
            }
        }

        private void BaseLayerListViewSelectionChanged(IListView<BaseImageInfo> biListView)
        {
            ListSelectionChanged(wizard.GetPage<IBISelectionPage>());
        }

        private void AppLayerListViewSelectionChanged(IListView<BaseImageInfo> biListView)
        {
            ListSelectionChanged(wizard.GetPage<ILayerSelectionPage>());
        }

        private void CvdListViewSelectionChanged(IListView<ManagementCvdInfo> pvdListView)
        {
            ListSelectionChanged(wizard.GetPage<ICVDSelectionPage>());
        }

        private void BITypeSelectionChanged()
        {
        }

        /// <summary>
        /// Closes the three subpresenters and detaches every handler the constructor attached, this
        /// one included.
        /// </summary>
        private void OnClose(object sender, CancelEventArgs e)
        {
            baseImagesPresenter.Close();
            layerPresenter.Close();
            cvdsPresenter.Close();
            baseImageListView.SelectionChanged -= BaseLayerListViewSelectionChanged;
            layerListView.SelectionChanged -= AppLayerListViewSelectionChanged;
            cvdListView.SelectionChanged -= CvdListViewSelectionChanged;
            wizard.LayerListSelectionControl.BITypeSelectionChanged -= BITypeSelectionChanged;
            wizard.SelectingBIAssignmentValidationPage -= InitAssignmentValidationPage;
            wizard.PreviewPage -= OnPreviewPage;
            wizard.Closing -= OnClose;
        }

        /// <summary>
        /// Pages other than these four get no preparation.
        /// </summary>
        private void OnPreviewPage(IWizardPage page)
        {
            if (page.Is<ICVDSelectionPage>())
            {
                InitCVDPage(page);
            }
            else if (page.Is<IBISelectionPage>())
            {
                InitBIPage(page);
            }
            else if (page.Is<ILayerSelectionPage>())
            {
                InitLayerPage();
            }
            else if (page.Is<ISummaryPage>())
            {
                InitSummaryPage();
            }
        }

        private void InitCVDPage(IWizardPage page)
        {
            InitListPage(page, cvdListView, cvdDesc);
        }

        private void InitBIPage(IWizardPage page)
        {
            InitListPage(page, baseImageListView, biDesc);
        }

        private void InitLayerPage()
        {
            // The layer page uses the other InitListPage overload, passing wizard.UseNullLayer in
            // place of a page.
            InitListPage(layerListView, appDesc, wizard.UseNullLayer);
        }

        /// <summary>
        /// Uses the first selected item of each list, so a base image and a CVD must already be
        /// selected; no app layer is passed.
        /// </summary>
        private void InitAssignmentValidationPage()
        {
            var bi = baseImageListView.GetSelectedDomainObjects()[0];
            var imageIdentifier = bi.BiIdentifier;
            var cvd = cvdListView.GetSelectedDomainObjects()[0];
            var id = cvd.PvdId;
            validationPageSupport.Validate(new List<PvdId> {id}, imageIdentifier, null, ValidateAssignment);
        }

        /// <summary>
        /// Builds the text from the draft name and the names of the first selected CVD and base
        /// image.
        /// </summary>
        private void InitSummaryPage()
        {
            var managementCvdInfo = cvdListView.GetSelectedDomainObjects()[0];
            var cvdName = managementCvdInfo.Name;
            var baseImageInfo = baseImageListView.GetSelectedDomainObjects()[0];
            var biName = baseImageInfo.Name;

            var biRulesName = biRules.Name;

            var message = ManagementStrings.YouAreAboutToTestRulesDraftNWithCvdAndBaseLayer(biRulesName, cvdName, biName);
            wizard.Summary = message;
        }

        /// <summary>
        /// Sends only the first selected CVD id, the first selected base image identifier and the
        /// draft id; the app layer list is not used. When the call completes, the user is pointed
        /// to the tasks view.
        /// </summary>
        protected override void CommitWizard()
        {
            var id = cvdListView.GetSelectedDomainObjects()[0];
            var pvdId = id.PvdId;
            var managementCvdInfo = pvdId;
            var neImage = baseImageListView.GetSelectedDomainObjects()[0];
            var imageIdentifier = neImage.BiIdentifier;
            var baseImageIdentifier = imageIdentifier;
            var rulesId = biRules.BiRulesId;
            var biRulesId = rulesId;
            ASyncInvoke(() => api.TestBIRulesDraft(biRulesId, managementCvdInfo, baseImageIdentifier),
                        () => ShowGoToTasksViewMessage(ManagementStrings.TestRulesDraft()));
        }

        /// <summary>
        /// Has the callback shape Validate expects; layer1 is ignored and a null layer list is
        /// sent, so only the base image is checked against the CVDs.
        /// </summary>
        private IList<AssignmentCompatibilityValidationResult> ValidateAssignment(IList<PvdId> pvds, ImageIdentifier bi, ImageIdentifier layer1)
        {
            return api.ValidateBILayersAssignment(pvds, bi, (IList<ImageIdentifier>) null);
        }
    }
}

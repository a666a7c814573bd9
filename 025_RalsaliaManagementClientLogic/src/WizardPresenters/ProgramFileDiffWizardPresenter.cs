/*
 * Base presenter for a wizard that builds an HTML report comparing the programs of a chosen base
 * layer plus added and removed app layers. The constructor wires the base-layer list subview, the
 * wizard page events and a license key presenter. The app-layer page is filled once, on first
 * show, using the CVD scope supplied by the subclass. Base-layer choices drive page validation
 * through MaintainBiPageButtons. On commit, the chosen ids go to the subclass's
 * GenerateReportAction through ASyncInvoke, and the wizard closes before the resulting file opens
 * or the error is handled.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;
using Management.ClientCommon.Helper;
using Management.ClientCommon.Wizards;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{

    public abstract class ProgramFileDiffWizardPresenter : BaseWizardPresenter, IReportWindowPresenter
    {
        #region Private Variables
        
        /// <summary>
        /// Obtained from the snapin for the server address in the constructor; subclasses call it
        /// inside their report actions.
        /// </summary>
        protected readonly IManagementApi api;

        private readonly IProgramFileDiffWizard wizard;
        private readonly IFileServices fileServices;

        private ISimpleBIListView baseLayerListView;
        private IPresenter baseLayerListPresenter;
        /// <summary>
        /// Kept in a field so the same delegate instance can be removed in DisposeBIListView; a
        /// fresh lambda would not unsubscribe the original.
        /// </summary>
        private ListViewEventHandler<BaseImageInfo> baseLayerSelectionChangedHandler;
        private readonly ILicenseKeyPresenter licenseKeyPresenter;

        /// <summary>
        /// Set by the subclass. When false, InitBIListView disables the radio panel that chooses
        /// between the current layer and a listed one.
        /// </summary>
        private readonly bool layerIsAssigned;
        /// <summary>
        /// Starts true and is cleared after the first successful app-layer query, so later visits
        /// to that page do not call Init again.
        /// </summary>
        private bool shouldRequeryAppLayers;

        #endregion

        #region Abstracts

        /// <summary>
        /// Supplies the CVDs whose app layers count as already related; an empty list is allowed.
        /// </summary>
        protected abstract IList<PvdId> GetCvdsActionInvokedOn();
        /// <summary>
        /// Called in CommitWizard with the base-layer id (null for the current layer) and the added
        /// and removed app-layer ids; its result is passed to OpenHtmlFile.
        /// </summary>
        protected abstract GenerateProgramDiffReportAction GenerateReportAction { get; }
        #endregion

        #region Builders

        protected ProgramFileDiffWizardPresenter(String serverIp, IManagementSnapin managementSnapin, IProgramFileDiffWizard wizard, IFileServices fileServices, bool layerIsAssigned)
            : base(serverIp, managementSnapin, wizard)
        {
            this.wizard = wizard;
            this.fileServices = fileServices;
            this.layerIsAssigned = layerIsAssigned;
            // Must be set before CreateLicenseKeyPresenter, which receives it.
            this.api = snapin.ManagementApi(serverIp);
            this.shouldRequeryAppLayers = true;
            // Needs this.wizard assigned above, since it reads the base-layer control and
            // validates the page.
            this.InitBIListView();
            this.wizard.ShowingAppLayerSelectionPage += this.InitAppLayerSelectionPage;
            this.wizard.AppLayerSelectionControl.SelectionChanged += this.ShowBIInfo;
            this.wizard.PreviewPage += this.PagePreview;
            this.wizard.Closing += this.OnClose;

            this.licenseKeyPresenter = ClientEnvironment.CreateLicenseKeyPresenter(serverIp, this.api, snapin, this.wizard.LicenseKeyControl, null);
            this.licenseKeyPresenter.SetMode(true, false);

            this.SetCaption();
        }
        #endregion

        #region Overrides

        /// <summary>
        /// Detaches the wizard handlers added in the constructor before the base close; the list
        /// subview is released separately in OnClose.
        /// </summary>
        public override void Close()
        {
            this.wizard.ShowingAppLayerSelectionPage -= this.InitAppLayerSelectionPage;
            this.wizard.AppLayerSelectionControl.SelectionChanged -= this.ShowBIInfo;
            this.wizard.PreviewPage -= this.PagePreview;
            this.wizard.Closing -= this.OnClose;
            base.Close();
        }

        #endregion

        #region Wizard Events
        /// <summary>
        /// One string serves as the window title and as the caption of both selection pages.
        /// </summary>
        private void SetCaption()
        {
            string caption = ManagementStrings.SelectALayerToCompareProgramsWith();
            this.wizard.WindowTitleBaseText = caption;
            this.wizard.GetPage<IBaseLayerSelectionPageForReport>().Caption = caption;
            this.wizard.GetPage<ILayerSelectionPage>().Caption = caption;
        }


        /// <summary>
        /// Revalidates the base-layer page each time it is about to show, so its buttons match the
        /// current selection; other pages are ignored.
        /// </summary>
        private void PagePreview(IWizardPage page)
        {
            if (page.Is<IBaseLayerSelectionPageForReport>())
            {
                this.MaintainBiPageButtons();
            }
        }
        #endregion

        #region Wizard Logic

        /// <summary>
        /// Sets the page texts, builds the list subview and its presenter, and hooks both the list
        /// selection and the radio choice to revalidation. The last call sets the initial button
        /// state before any event fires.
        /// </summary>
        private void InitBIListView()
        {
            IBISelectionOrUseCurrentControl biSelectionControl = this.wizard.BaseLayerSelectionControl;
            biSelectionControl.UseCurrentLayerText = ManagementStrings.UseCvdBaseLayer();
            biSelectionControl.SelectLayerFromListText = ManagementStrings.SelectBaseLayerFromList();

            this.baseLayerListView = ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleBaseLayerListView, ISimpleBIListView, BaseImageInfo>(biSelectionControl.BaseImageListViewControl, out this.baseLayerListPresenter, this.snapin, this.serverIP);
            this.baseLayerSelectionChangedHandler = v => this.MaintainBiPageButtons();
            this.baseLayerListView.SelectionChanged += this.baseLayerSelectionChangedHandler;
            biSelectionControl.BITypeSelectionChanged += this.MaintainBiPageButtons;

            if (!this.layerIsAssigned)
            {
                this.wizard.BaseLayerSelectionControl.RadiosPanelEnabled = false;
            }

            this.MaintainBiPageButtons();
        }

        /// <summary>
        /// Runs on every visit to the app-layer page but queries only once. A related layer keeps
        /// its NumOfCvds only if it is tied to every selected CVD: with 3 selected, a count of 3
        /// stays and a count of 2 becomes 0. Layers still nonzero are removed from the available
        /// list; zeroed ones stay in both lists.
        /// </summary>
        private void InitAppLayerSelectionPage()
        {
            if (!this.shouldRequeryAppLayers)
            {
                return;
            }

            IList<PvdId> selectedCvds = this.GetCvdsActionInvokedOn();
            IList<BaseImageInfo> allAppLayers = new List<BaseImageInfo>(api.GetAllEligibleAppLayers());
            IList<BaseImageInfo> relatedAppLayers = new List<BaseImageInfo>(api.GetAppLayersForCollectionsAndCvds(selectedCvds));
            foreach (var info in relatedAppLayers)
            {
                if (info.NumOfCvds != selectedCvds.Count)
                {
                    info.NumOfCvds = 0;
                }
            }
            // Except compares items using BaseImageInfo's default equality across the two query
            // results.
            IList<BaseImageInfo> availableApps = allAppLayers.Except(relatedAppLayers.Where(x => x.NumOfCvds != 0)).ToList();
            this.wizard.AppLayerSelectionControl.Init(availableApps, relatedAppLayers);
            // Cleared only after Init returns, so a query that throws leaves the next visit to try
            // again.
            this.shouldRequeryAppLayers = false;
        }

        /// <summary>
        /// Closes the list presenter and detaches the stored selection handler; called from
        /// OnClose.
        /// </summary>
        private void DisposeBIListView()
        {
            this.baseLayerListPresenter.Close();

            // unsubscribe from events
            this.baseLayerListView.SelectionChanged -= this.baseLayerSelectionChangedHandler;
        }

        /// <summary>
        /// The page is OK when the current-layer option is checked or the list has a non-null first
        /// selection; a null or empty selection gives Error with the please-select message. The
        /// warning text shows whenever the current-layer option is off.
        /// </summary>
        private void MaintainBiPageButtons()
        {
            IBISelectionOrUseCurrentControl biSelectionControl = this.wizard.BaseLayerSelectionControl;
            biSelectionControl.WarningTextEnabled = !biSelectionControl.UseCurrentLayerChecked;

            IList<BaseImageInfo> selectedBis = this.baseLayerListView.GetSelectedDomainObjects();
            WizardStatus status = (biSelectionControl.UseCurrentLayerChecked
                                   || (selectedBis != null && selectedBis.Count > 0 && selectedBis[0] != null))
                                   ? WizardStatus.OK
                                   : WizardStatus.Error;

            this.wizard.ValidatePage(status, this.wizard.GetPage<IBaseLayerSelectionPageForReport>(), ManagementStrings.PleaseSelectABaseLayer());
        }


        /// <summary>
        /// Loads inventory and license keys for the picked app layer through ASyncInvoke. A null
        /// info skips both calls, so the details are cleared with nulls, and any failure shows the
        /// layer with null inventory and keys.
        /// </summary>
        private void ShowBIInfo(BaseImageInfo info)
        {
            // Written in the first lambda and read in the second.
            MachineInventory inventory = null;
            IList<LicenseKey> licenseKeys = null;
            
            ASyncInvoke(
                () =>
                {
                    if (info != null)
                    {
                        inventory = api.GetBIMachineInventory(info.BiIdentifier);
                        licenseKeys = api.GetBILicenseKeys(info.BiIdentifier);
                    }
                },
                () =>
                {
                    this.wizard.SetAppPropertiesControlDetails(info, inventory);
                    this.licenseKeyPresenter.SetLicenseKeys(licenseKeys);
                },
                (exception) =>
                {
                    this.wizard.SetAppPropertiesControlDetails(info, null);
                    this.licenseKeyPresenter.SetLicenseKeys(null);
                }
                );
        }

        /// <summary>
        /// Bound to the wizard's Closing event, so the list subview is released however the wizard
        /// closes; the cancel flag is left untouched.
        /// </summary>
        private void OnClose(object sender, CancelEventArgs e)
        {
            this.DisposeBIListView();
        }

        #endregion

        #region Commit Wizard
        
        /// <summary>
        /// The ids are read from the controls before ASyncInvoke, so the deferred work uses values
        /// fixed at commit time. The wizard closes on both success and failure.
        /// </summary>
        protected override void CommitWizard()
        {
            ImageIdentifier biIdentifier = GetBiIdentifier(this.wizard.BaseLayerSelectionControl, this.baseLayerListView);
            IList<ImageIdentifier> addedAppLayersIds = GetAddedAppLayersIds();
            IList<ImageIdentifier> removedAppLayersIds = GetRemovedAppLayersIds();

            this.ASyncInvoke(
                () => this.GenerateReportAction(biIdentifier, addedAppLayersIds, removedAppLayersIds),
                data =>
                {
                    this.wizard.Close();
                    this.fileServices.OpenHtmlFile(data);
                },
                e =>
                {
                    this.wizard.Close();
                    this.HandleKnownException(e);
                });
        }

        private IList<ImageIdentifier> GetAddedAppLayersIds()
        {
            return this.wizard.AppLayerSelectionControl.AddedApps.Select(info => info.BiIdentifier).ToList();
        }

        private IList<ImageIdentifier> GetRemovedAppLayersIds()
        {
            return this.wizard.AppLayerSelectionControl.RemovedApps.Select(info => info.BiIdentifier).ToList();
        }

        /// <summary>
        /// Null stands for the current layer and is also returned when the list has no selection;
        /// only the first selected item is used.
        /// </summary>
        private static ImageIdentifier GetBiIdentifier(IBISelectionOrUseCurrentControl layerSelectionControl, IListView<BaseImageInfo> layerListView)
        {
            if (layerSelectionControl.UseCurrentLayerChecked)
            {
                return null;
            }

            IList<BaseImageInfo> selectedBis = layerListView.GetSelectedDomainObjects();
            return selectedBis.Count > 0 ? selectedBis[0].BiIdentifier : null;
        }
        
        #endregion
    }
}

/*
 * Drives a report wizard that collects a base layer choice, added and removed app layers, and a
 * set of CVDs and collections, then runs a supplied report action with them. The constructor wires
 * wizard events to handlers that re-check page buttons whenever the report name, base layer
 * selection, layer mode or CVD selection changes, and it creates sub-presenters for license keys
 * and CVD selection. When includeModuleReport is true, the layer selection page is disabled, the
 * base layer page offers Finish instead of Next, and empty app layer lists are sent. CommitWizard
 * reads every choice from the wizard before starting the asynchronous report call, and the wizard
 * closes whether that call succeeds or fails. The Closing event releases the CVD and list
 * presenters and then runs afterClose; Close() detaches the constructor's handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.ClientLogic.Views;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Wizards;

namespace Ralsalia.Management.ClientLogic.WizardPresenters
{
    /// <summary>
    /// CommitWizard, GetSelectedPvdIds and GetSelectedCollectionsIds override members of the base
    /// class; the rest of the logic handles this wizard's own pages.
    /// </summary>
    public class DryRunWithLayersWizardPresenter : AppLayerWizardPresenterBase, IReportWindowPresenter
    {
        private readonly IDryRunWithLayersWizard wizard;
        private readonly Action afterClose;
        /// <summary>
        /// Builds the initial report name from the current user name and time; it is called once,
        /// from SetCaption.
        /// </summary>
        private readonly Func<string, DateTime, string> defaultReportName;
        private readonly string caption;
        /// <summary>
        /// Receives the report name, the base layer id (null for the current layer), added and
        /// removed app layer ids, CVD ids and collection ids, and runs asynchronously from
        /// CommitWizard.
        /// </summary>
        private readonly GenerateReportAction generateReportAction;
        private readonly bool includeModuleReport;
        /// <summary>
        /// Both are assigned through out parameters by InitBiListView in the constructor, then read
        /// by button validation, commit and DisposeBiListView.
        /// </summary>
        private ISimpleBIListView baseLayerListView;
        private ISimpleBiListPresenter baseLayerListPresenter;
        private readonly ILicenseKeyPresenter licenseKeyPresenter;
        private readonly ICvdsSelectionPresenter cvdsSelectionPresenter;

        public DryRunWithLayersWizardPresenter(string serverIp,
                                               IManagementSnapin managementSnapin,
                                               IDryRunWithLayersWizard wizard,
                                               Action afterClose,
                                               Func<string, DateTime, string> defaultReportName,
                                               string caption,
                                               GenerateReportAction generateReportAction,
                                               bool includeModuleReport)
            : base(serverIp, managementSnapin, managementSnapin.ManagementApi(serverIp), wizard)
        {
            this.wizard = wizard;
            this.afterClose = afterClose;
            this.defaultReportName = defaultReportName;
            this.caption = caption;
            this.generateReportAction = generateReportAction;
            this.includeModuleReport = includeModuleReport;
            shouldRequeryAppLayers = true;

            // Runs before the handlers below are attached, so baseLayerListView is already set
            // when ReportNameChanged or PreviewPage leads to MaintainBiPageButtons.
            InitBiListView();

            wizard.ShowingAppLayerSelectionPage += InitAppLayerSelectionPage;
            wizard.AppLayerSelectionControl.SelectionChanged += ShowBiInfo;

            wizard.ReportNameChanged += MaintainBiPageButtons;
            wizard.PreviewPage += PagePreview;
            // Cleanup of the sub-presenters happens in OnClose on this event, not in Close().
            wizard.Closing += OnClose;

            licenseKeyPresenter = ClientEnvironment.CreateLicenseKeyPresenter(serverIp, api, snapin, wizard.LicenseKeyControl, null);
            licenseKeyPresenter.SetMode(true, false);

            SetCaption();

            // The two branches create different CVD selection presenters on the same control; the
            // rest of the class uses them only through the shared interface.
            if (includeModuleReport)
            {
                cvdsSelectionPresenter = ClientEnvironment.CreateDataOnlyCvdsSelectionPresenter(serverIp, snapin, wizard.GetCvdsSelectionControl());
            }
            else
            {
                cvdsSelectionPresenter = ClientEnvironment.CreateAllCvdsSelectionPresenter(serverIp, snapin, wizard.GetCvdsSelectionControl());
            }
            cvdsSelectionPresenter.ShowProgramFilesDiffButton(false);
            cvdsSelectionPresenter.ValuesChanged += ValidateButtonsOnCvdPage;

            if (includeModuleReport)
            {
                // For module reports the layer selection page is disabled; Finish is enabled on
                // that page in either case.
                wizard.SetPageEnabled<ILayerSelectionPage>(false);
            }
            wizard.GetPage<ILayerSelectionPage>().FinishButtonEnabled = true;
        }

        public override void Close()
        {
            wizard.ShowingAppLayerSelectionPage -= InitAppLayerSelectionPage;
            wizard.AppLayerSelectionControl.SelectionChanged -= ShowBiInfo;

            wizard.ReportNameChanged -= MaintainBiPageButtons;
            wizard.PreviewPage -= PagePreview;
            wizard.Closing -= OnClose;
            cvdsSelectionPresenter.ValuesChanged -= ValidateButtonsOnCvdPage;
            base.Close();
        }

        private void SetCaption()
        {
            wizard.WindowTitleBaseText = caption;
            // Replaces whatever report name the wizard holds with a fresh default from the
            // callback.
            wizard.ReportName = defaultReportName(Environment.UserName, DateTime.Now);
            wizard.GetPage<IBaseLayerSelectionPageForReport>().Caption = caption;
            wizard.GetPage<ILayerSelectionPage>().Caption = caption;
            wizard.GetPage<ICVDSelectionPage>().Caption = caption;
        }

        private void PagePreview(IWizardPage page)
        {
            // The base layer page re-checks its buttons each time it is previewed, because the
            // report name may have changed on another page.
            if (page.Is<IBaseLayerSelectionPageForReport>())
            {
                MaintainBiPageButtons();
                // For module reports the base layer page is the last step, so Next is turned off
                // and Finish on, overriding what MaintainBiPageButtons just set.
                if (includeModuleReport)
                {
                    page.NextButtonEnabled = false;
                    page.FinishButtonEnabled = true;
                    return;
                }
            }
            else if (page.Is<ICVDSelectionPage>())
            {
                ValidateButtonsOnCvdPage();
            }
        }

        #region List view management

        private void InitBiListView()
        {
            InitLayerListView(wizard.BaseLayerSelectionControl, ManagementStrings.UseCvdBaseLayer(), ManagementStrings.SelectBaseLayerFromList(),
                              out baseLayerListView, out baseLayerListPresenter, MaintainBiPageButtons, LayerType.Base);
        }

        /// <summary>
        /// Sets the two option texts, builds either a base or an app layer list subview on the
        /// control depending on type, and hooks both list selection and the use-current toggle to
        /// maintainButtons. The cast throws InvalidCastException if the subview's presenter does
        /// not implement ISimpleBiListPresenter.
        /// </summary>
        private void InitLayerListView(IBISelectionOrUseCurrentControl layerSelectionControl, string useCurrentText, string selectFromListText,
                                       out ISimpleBIListView layerListView, out ISimpleBiListPresenter layerListPresenter,
                                       Action maintainButtons, LayerType type)
        {
            layerSelectionControl.UseCurrentLayerText = useCurrentText;
            layerSelectionControl.SelectLayerFromListText = selectFromListText;
            IPresenter tmpPresenter;

            layerListView =
                type.Equals(LayerType.Base) ?
                    ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleBaseLayerListView, ISimpleBIListView, BaseImageInfo>
                        (layerSelectionControl.BaseImageListViewControl, out tmpPresenter, snapin, serverIP) :
                    ClientEnvironment.InitSubviewStrategy().InitSubView<SimpleAppLayerListView, ISimpleBIListView, BaseImageInfo>
                        (layerSelectionControl.BaseImageListViewControl, out tmpPresenter, snapin, serverIP);

            layerListPresenter = (ISimpleBiListPresenter)tmpPresenter;

            // The lambda discards the selected item that SelectionChanged passes, since the button
            // logic reads the selection from the view itself.
            layerListView.SelectionChanged += bi =>
                {
                    maintainButtons();
                };
            layerSelectionControl.BITypeSelectionChanged += maintainButtons;
        }

        private void DisposeBiListView()
        {
            // Closes the list presenter created in InitLayerListView.
            baseLayerListPresenter.Close();

            baseLayerListView.SelectionChanged -= MaintainBiPageButtons;
        }

        /// <summary>
        /// Both overloads have the same body; the parameterless one serves ReportNameChanged,
        /// BITypeSelectionChanged and PagePreview, and a non-empty report name is required for the
        /// page to be valid.
        /// </summary>
        private void MaintainBiPageButtons()
        {
            MaintainLayerPageButtons(wizard.BaseLayerSelectionControl, baseLayerListView, wizard.GetPage<IBaseLayerSelectionPageForReport>(), ManagementStrings.PleaseSelectABaseLayer(),
                                !string.IsNullOrEmpty(wizard.ReportName));
        }
        /// <summary>
        /// The list view argument is ignored; baseLayerListView is always checked.
        /// </summary>
        private void MaintainBiPageButtons(IListView<BaseImageInfo> biListView)
        {
            MaintainLayerPageButtons(wizard.BaseLayerSelectionControl, baseLayerListView, wizard.GetPage<IBaseLayerSelectionPageForReport>(), ManagementStrings.PleaseSelectABaseLayer(),
                                !string.IsNullOrEmpty(wizard.ReportName));
        }

        private void MaintainLayerPageButtons(IBISelectionOrUseCurrentControl layerSelectionControl, IListView<BaseImageInfo> listView, IWizardPage page, string message, bool externalValidation)
        {
            // The warning text is only relevant when a layer must be picked from the list, so it
            // is hidden while the current layer option is checked.
            layerSelectionControl.WarningTextEnabled = !layerSelectionControl.UseCurrentLayerChecked;
            var selectedBaseLayer = listView.GetSelectedDomainObjects();
            // OK needs a report name and either the current layer option or a non-null first
            // selected item. Example: name "Weekly", current layer unchecked, nothing selected
            // gives Error, the warning message is shown and Next is disabled.
            WizardStatus status = externalValidation && (layerSelectionControl.UseCurrentLayerChecked || selectedBaseLayer != null && selectedBaseLayer.Count > 0 && selectedBaseLayer[0] != null) ? WizardStatus.OK : WizardStatus.Error;
            wizard.ValidatePage(status, page, message);
            // Next stays disabled for module reports even when the page is valid, because Finish
            // is the only way on.
            page.NextButtonEnabled = !includeModuleReport && status == WizardStatus.OK;
        }

        /// <summary>
        /// Fetches the selected layer's inventory and license keys in the background, then fills
        /// the details panel. A null selection skips the fetch and passes nulls, clearing the
        /// panel; any exception also clears both, so the panel does not keep the previous layer's
        /// data.
        /// </summary>
        private void ShowBiInfo(BaseImageInfo info)
        {
            // Declared outside the delegates so the background delegate can hand its results to
            // the completion delegate.
            MachineInventory inventory = null;
            IList<LicenseKey> licenseKeys = null;

            ASyncInvoke(() =>
                        {
                            if (info != null)
                            {
                                inventory = api.GetBIMachineInventory(info.BiIdentifier);
                                licenseKeys = api.GetBILicenseKeys(info.BiIdentifier);
                            }
                        },
                        () =>
                        {
                            wizard.SetAppPropertiesControlDetails(info, inventory);
                            licenseKeyPresenter.SetLicenseKeys(licenseKeys);
                        },
                        exception =>
                        {
                            wizard.SetAppPropertiesControlDetails(info, null);
                            licenseKeyPresenter.SetLicenseKeys(null);
                        });
        }

        #endregion

        /// <summary>
        /// The CancelEventArgs is never set, so closing proceeds; afterClose runs last, after both
        /// presenters are closed.
        /// </summary>
        private void OnClose(object sender, CancelEventArgs e)
        {
            cvdsSelectionPresenter.Close();
            DisposeBiListView();
            afterClose();
        }

        private void ValidateButtonsOnCvdPage()
        {
            var page = wizard.GetPage<ICVDSelectionPage>();
            // Next is enabled only while the CVD presenter does not report Empty.
            page.NextButtonEnabled = !cvdsSelectionPresenter.Empty;
        }

        protected override void CommitWizard()
        {
            // All values, the report name included, are read into locals before ASyncInvoke, so
            // the background delegate uses only captured values and not the wizard's controls.
            ImageIdentifier biIdentifier = GetBiIdentifier(wizard.BaseLayerSelectionControl, baseLayerListView);
            IList<ImageIdentifier> addedAppLayersIds = GetAddedAppLayersIds();
            IList<ImageIdentifier> removedAppLayersIds = GetRemovedAppLayersIds();
            IList<PvdId> selectedPvdIds = GetSelectedPvdIds();
            IList<CollectionId> collectionIds = GetSelectedCollectionsIds();

            var reportName = wizard.ReportName;
            ASyncInvoke(() => generateReportAction(reportName, biIdentifier, addedAppLayersIds, removedAppLayersIds, selectedPvdIds, collectionIds),
                        () => wizard.Close(),
                        e => 
                        {
                            // The wizard is closed first, then the error is passed to
                            // HandleKnownException.
                            wizard.Close();
                            HandleKnownException(e);
                        });
        }

        private IList<ImageIdentifier> GetAddedAppLayersIds()
        {
            // Module reports send empty lists rather than null, so the report action always
            // receives a list.
            if (!includeModuleReport)
            {
                return wizard.AppLayerSelectionControl.AddedApps.Select(info => info.BiIdentifier).ToList();
            }
            return new List<ImageIdentifier>();
        }

        private IList<ImageIdentifier> GetRemovedAppLayersIds()
        {
            if (!includeModuleReport)
            {
                return wizard.AppLayerSelectionControl.RemovedApps.Select(info => info.BiIdentifier).ToList();
            }
            return new List<ImageIdentifier>();
        }

        /// <summary>
        /// Null means use the current base layer; it is also null when the list has no selection.
        /// Only the first selected item is used.
        /// </summary>
        private static ImageIdentifier GetBiIdentifier(IBISelectionOrUseCurrentControl layerSelectionControl, IListView<BaseImageInfo> layerListView)
        {
            if (layerSelectionControl.UseCurrentLayerChecked)
            {
                return null;
            }
            var selectedBaseLayerInfo = layerListView.GetSelectedDomainObjects();
            return selectedBaseLayerInfo.Count > 0 ? selectedBaseLayerInfo[0].BiIdentifier : null;
        }

        protected override List<PvdId> GetSelectedPvdIds()
        {
            // The capacity is preset to the number of CVDs, and the ids keep the presenter's
            // order.
            var pvdInfos = cvdsSelectionPresenter.Cvds;
            var pvdIds = new List<PvdId>(pvdInfos.Count);
            pvdIds.AddRange(pvdInfos.Select(pvdInfo => pvdInfo.PvdId));
            return pvdIds;
        }

        protected override IList<CollectionId> GetSelectedCollectionsIds()
        {
            // Same pattern as GetSelectedPvdIds, mapping each selected collection to its id in the
            // presenter's order.
            var collectionInfos = cvdsSelectionPresenter.Collections;
            var collectionIds = new List<CollectionId>(collectionInfos.Count);
            collectionIds.AddRange(collectionInfos.Select(collectionInfo => collectionInfo.CollectionId));
            return collectionIds;
        }
    }
}

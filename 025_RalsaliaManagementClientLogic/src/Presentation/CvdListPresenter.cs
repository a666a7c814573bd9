/*
 * Presenter for a list of CVDs in the management client. The constructor subscribes a handler to
 * each action event of the view, and Close removes every one of those handlers before calling the
 * base Close. Most handlers turn the selected items into ids and may ask the user to confirm. They
 * then run an api call through ASyncInvoke and, in its completion callback, rebuild the view or
 * open the task node. Other handlers open wizards or windows built by ClientEnvironment and hook
 * their AfterWizard to RebuildView. Navigation writes data into the snapin's view request args for
 * the server IP before GoToNode, and SetSortOrder and ShouldRebuild read values from those same
 * args.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class CvdListPresenter : BaseCvdListPresenter
    {
        /// <summary>
        /// Sorts archives newest first because it compares second to first. For archives taken at
        /// 10:00 and 12:00, Compare(12:00, 10:00) is positive, so the 10:00 archive goes after the
        /// 12:00 one.
        /// </summary>
        private static Comparison<ExtendedArchiveInfo> newestFirst = delegate(ExtendedArchiveInfo first, ExtendedArchiveInfo second) { return DateTime.Compare(second.ArchiveTime, first.ArchiveTime); };

        /// <summary>
        /// Predicate for reference CVDs; AssignPolicy uses it to tell the policy window whether the
        /// selection holds any reference CVD.
        /// </summary>
        private static Func<ManagementCvdInfo, bool> isReference = x => x.Reference;

        /// <summary>
        /// Typed reference to the same view object passed to the base constructor, kept so the
        /// CVD-specific events and methods can be reached without casting.
        /// </summary>
        private readonly ICVDListView cvdView;

        /// <summary>
        /// Protected so subclasses that override the virtual actions below can make their own api
        /// calls.
        /// </summary>
        protected readonly IManagementApi api;

        protected readonly IFileServices fileServices;

        #region Constructor and initialization

        public CvdListPresenter(ICVDListView view, IManagementApi api, IPagingModel<ManagementCvdInfo> pagingModel, Timer timer, IFileServices fileServices)
            : base(view, api, pagingModel, timer)
        {
            this.cvdView = view;
            this.api = api;
            this.fileServices = fileServices;

            // Every subscription here has a matching removal in Close; a handler left out there
            // would keep the closed presenter reacting to view events.
            cvdView.RestoreAction += RestoreDevice;
            cvdView.AssignBiAction += AssignBI;
            cvdView.ModifyAppLayersAction += ModifyAppLayers;
            cvdView.CancelBiAction += CancelBi;
            cvdView.AssignPolicyAction += AssignPolicy;
            cvdView.AddToCollectionAction += AddToCollection;
            cvdView.RunCvdIntegrityAction += RunCvdIntegrity;
            cvdView.ArchiveAction += Archive;
            cvdView.ShowAlarmAction += ShowAlarm;
            cvdView.ShowCollectionsAction += ShowCollectionsAction;
            cvdView.EnforceAction += EnforceAllLayers;
            cvdView.GoToBIAssignments += GoToBIAssignments;
            cvdView.SuspendAction += SuspendContainer;
            cvdView.ResumeAction += ResumeContainer;
            cvdView.WakeupAction += WakeupContainer;
            cvdView.RestartAction += RestartContainer;
            cvdView.SysReportAction += SysReportContainer;
            cvdView.CvdProgramFileInventoryAction += CvdProgramFileInventory;
            cvdView.ProgramFileDiffAction += ProgramFileDiff;
            cvdView.RevertSnapshotAction += RevertToSnapshot;
            cvdView.GoToDeviceAction += GoToDevice;
            cvdView.GoToProxyAction += GoToProxy;
            cvdView.ShowPotentialBrsAction += ShowPotentialBrs;
            cvdView.ShowDevicePropertiesAction += ShowDeviceProperties;
            // Runs on every Show of the view, but SetSortOrder only does something when a sort
            // field has been handed over.
            cvdView.Show += SetSortOrder;
            cvdView.RefreshFilterControlDataAction += RefreshFilterControlDataAction;
            cvdView.SetDriverLibraryAction += SetDriverLibrary;
            cvdView.WebAccessAction += WebAccessAction;
        }

        #endregion

        #region Close

        /// <summary>
        /// Unsubscribe from all events, so the view will not respond to any interactions.
        /// </summary>
        public override void Close()
        {
            cvdView.RestoreAction -= RestoreDevice;
            cvdView.AssignBiAction -= AssignBI;
            cvdView.ModifyAppLayersAction -= ModifyAppLayers;
            cvdView.CancelBiAction -= CancelBi;
            cvdView.AssignPolicyAction -= AssignPolicy;
            cvdView.AddToCollectionAction -= AddToCollection;
            cvdView.RunCvdIntegrityAction -= RunCvdIntegrity;
            cvdView.ArchiveAction -= Archive;
            cvdView.ShowAlarmAction -= ShowAlarm;
            cvdView.ShowCollectionsAction -= ShowCollectionsAction;
            cvdView.EnforceAction -= EnforceAllLayers;
            cvdView.GoToBIAssignments -= GoToBIAssignments;
            cvdView.SuspendAction -= SuspendContainer;
            cvdView.ResumeAction -= ResumeContainer;
            cvdView.WakeupAction -= WakeupContainer;
            cvdView.RestartAction -= RestartContainer;
            cvdView.SysReportAction -= SysReportContainer;
            cvdView.CvdProgramFileInventoryAction -= CvdProgramFileInventory;
            cvdView.ProgramFileDiffAction -= ProgramFileDiff;
            cvdView.RevertSnapshotAction -= RevertToSnapshot;
            cvdView.GoToDeviceAction -= GoToDevice;
            cvdView.GoToProxyAction -= GoToProxy;
            cvdView.ShowPotentialBrsAction -= ShowPotentialBrs;
            cvdView.ShowDevicePropertiesAction -= ShowDeviceProperties;
            cvdView.Show -= SetSortOrder;
            cvdView.RefreshFilterControlDataAction -= RefreshFilterControlDataAction;
            cvdView.SetDriverLibraryAction -= SetDriverLibrary;
            cvdView.WebAccessAction -= WebAccessAction;
            // The base Close runs only after this class's handlers are detached.
            base.Close();
        }

        #endregion

        #region Actions

        #region Implementation of IDomainObjectListView

        /// <summary>
        /// Shared flow for confirm-then-run actions. Declining the confirmation does nothing.
        /// Otherwise the action gets the PVD ids of the items, and the completion callback opens
        /// the task named by actionName only when the action returned a task and goToTask is true;
        /// in any other case the view is just rebuilt.
        /// </summary>
        private void SimpleTaskActionWithConfirmation(IList<ManagementCvdInfo> cvds, string actionName, Func<IList<PvdId>, TaskInfo> action, bool goToTask)
        {
            var shouldContinue = cvdView.ShowConfirmActionMessage(actionName);
            TaskInfo task = null;
            if (shouldContinue)
            {
                // The action's result is stored in the captured local so the completion callback
                // can see whether a task was created.
                ASyncInvoke(() => task = action(GetPvdIds(cvds)), () =>
                {
                    if (task != null && goToTask)
                    {
                        RebuildAndGoToTask(actionName);
                    }
                    else
                    {
                        RebuildView();
                    }
                });
            }
        }

        #region Implementation of ICVDListView

        private void Archive(IList<ManagementCvdInfo> cvds)
        {
            // Passing true means a successful archive that returns a task leads to the task node
            // rather than a plain rebuild.
            SimpleTaskActionWithConfirmation(cvds, ManagementStrings.Archive(), ArchiveCvd, true);
        }

        /// <summary>
        /// Virtual so a subclass can replace the archive call; the returned TaskInfo decides the
        /// navigation in SimpleTaskActionWithConfirmation.
        /// </summary>
        protected virtual TaskInfo ArchiveCvd(IList<PvdId> pvdIds)
        {
            return api.ArchiveCvd(pvdIds);
        }

        /// <summary>
        /// Supplies the choice list for a filter control. The three AD fields each fetch the AD
        /// data again through ListAdData and pass the list that matches that field. Any other field
        /// gets null at once, with no api call.
        /// </summary>
        private void RefreshFilterControlDataAction(ElementProperties field, FilterDescription fd, object sender)
        {
            if (field.Equals(ElementProperties.CVD_CONTAINER_AD_GROUP_NAME))
            {
                ASyncInvoke(() => api.ListAdData(), data =>
                {
                    view.SetFilterControlData(field, fd, data.GetGroupNames(), sender);
                });
            }
            else if (field.Equals(ElementProperties.CVD_CONTAINER_AD_ORGANIZATIONAL_UNIT_NAME))
            {
                ASyncInvoke(() => api.ListAdData(), data =>
                {
                    view.SetFilterControlData(field, fd, data.GetOrganizationalUnitNames(), sender);
                });
            }
            else if (field.Equals(ElementProperties.CVD_CONTAINER_AD_DOMAIN_NAME))
            {
                ASyncInvoke(() => api.ListAdData(), data =>
                {
                    view.SetFilterControlData(field, fd, data.Domains, sender);
                });
            }
            else
            {
                view.SetFilterControlData(field, fd, null, sender);
            }
        }

        private void GoToBIAssignments(ManagementCvdInfo cvdInfo)
        {
            // The CVD is handed to the next node through the request args, which must be set
            // before GoToNode.
            Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).CvdInfo = cvdInfo;
            cvdView.ViewEnvironment.GoToNode(NodeType.BIAssign);
        }

        /// <summary>
        /// Applies a one-time sort field handed over through the request arguments. The field is
        /// reset to NULL first, so a later Show does not apply it again. The user and quick
        /// search filters are cleared so the sorted list is not limited by earlier filters.
        /// </summary>
        private void SetSortOrder()
        {
            ElementProperties orderBy = view.ViewEnvironment.Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).CvdOrderBy;
            if (orderBy != ElementProperties.NULL)
            {
                view.ViewEnvironment.Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).CvdOrderBy = ElementProperties.NULL;
                ClearUserAndQuickSearchFilters();
                pagingModel.SortBy = orderBy;
                // The order is forced to ascending, whatever order the list had before.
                pagingModel.Order = ElementsOrder.ASCENDING;
                RebuildView();
            }
        }

        private void GoToDevice(ManagementCvdInfo cvdInfo)
        {
            // A DevicePending of 0 opens the device information node; any other value opens device
            // options.
            GoToContainer(cvdInfo.ContainerId, (cvdInfo.DevicePending == 0) ? NodeType.Information : NodeType.DeviceOptions);
        }

        private void GoToProxy(ManagementCvdInfo cvdInfo)
        {
            // Opens the proxy node for the CVD's branch reflector; a null id makes GoToContainer
            // store a null ContainerInfo.
            GoToContainer(cvdInfo.BranchReflectorId, NodeType.ProxyInfo);
        }

        private void ShowPotentialBrs(ManagementCvdInfo cvdInfo)
        {
            // The presenter's Show returns the potential branch reflectors the user selected;
            // navigation happens only when at least one was chosen.
            IPotentialBrsPresenter presenter = ClientEnvironment.CreatePotentialBrsPresenter(Snapin, serverIP, api, cvdInfo.ContainerId, cvdInfo.BranchReflectorId);
            Object[] selectedPotentialBrs = presenter.Show();
            if (selectedPotentialBrs.Length > 0)
            {
                // The selected devices go through the request args so the proxy node can read
                // them.
                Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).Devices = selectedPotentialBrs;
                view.ViewEnvironment.GoToNode(NodeType.ProxyInfo);
            }
        }

        /// <summary>
        /// Looks up the container and then navigates. A null id skips the api call and stores null.
        /// The args are written in the completion callback, so the node opens only after the lookup
        /// has finished.
        /// </summary>
        private void GoToContainer(ContainerId containerId, NodeType nodeType)
        {
            ContainerInfo containerInfo = null;
            ASyncInvoke(() => containerInfo = containerId == null ? null : api.GetContainerInfo(containerId), delegate
            {
                Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).ContainerInfo = containerInfo;
                cvdView.ViewEnvironment.GoToNode(nodeType);
            });
        }

        private void ShowDeviceProperties(ManagementCvdInfo cvdInfo)
        {
            IDevicePropertiesPresenter presenter = ClientEnvironment.CreateDevicePropertiesPresenter(Snapin, serverIP, api, cvdInfo.ContainerId, false);
            presenter.Show();
        }

        #endregion

        #endregion

        #endregion

        #region Overriden methods

        /// <summary>
        /// When the request args carry a CVD, the page containing it is loaded through GetPageOf,
        /// and false is returned so the base rebuild does not also run. Without such a CVD the base
        /// decides.
        /// </summary>
        protected override bool ShouldRebuild()
        {
            ManagementCvdInfo cvd = view.ViewEnvironment.Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).CvdInfo;
            if (cvd != null)
            {
                GetPageOf(cvd);
                return false;
            }
            return base.ShouldRebuild();
        }
        #endregion

        #region Private methods

        #region Command Menu Actions

        /// <summary>
        /// Acts on the first selected CVD only; a null or empty selection returns at once.
        /// </summary>
        private void RestoreDevice(IList<ManagementCvdInfo> selectedCvds)
        {
            if (selectedCvds == null || selectedCvds.Count == 0)
            {
                return;
            }
            ManagementCvdInfo selectedCVD = selectedCvds[0];
            ContainerInfo res = null;
            ASyncInvoke(() => res = api.GetContainerInfo(selectedCVD.ContainerId), delegate
            {
                // No wizard opens if the container lookup returned null.
                if (res == null) return;
                IRestoreWizardPresenter presenter = ClientEnvironment.CreateRestoreWizardPresenter(serverIP, snapin, api, res);
                // Rebuilds the list once the restore wizard finishes.
                presenter.AfterWizard += RebuildView;
                presenter.Show();
            });
        }

        /// <summary>
        /// Gathers everything the revert wizard needs in one async step: the container's time zone,
        /// taken from its characteristics, and the CVD's archives. The local time zone is only the
        /// starting value until the lookup replaces it.
        /// </summary>
        private void RevertToSnapshot(ManagementCvdInfo cvd)
        {
            IList<ExtendedArchiveInfo> archives = null;
            TimeZoneInfo timeZoneInfo = TimeZoneInfo.Local;
            ASyncInvoke(() =>
            {
                var cvdPvdId = cvd.ContainerId;
                // The characteristics are looked up by ContainerId, while the archives below are
                // looked up by PvdId.
                var containerCharacteristics = api.GetContainerCharacteristics(cvdPvdId);
                timeZoneInfo = TimeZoneUtil.GetTimeZone(containerCharacteristics);
                archives = api.GetCVDArchives(cvd.PvdId);
            }, delegate { SnapshotControl(cvd, timeZoneInfo, archives); });
        }

        /// <summary>
        /// A null or empty archive list shows an error dialog and stops. Otherwise the archives are
        /// copied into a new list and sorted newest first, so the list returned by the api is not
        /// reordered in place, and the sorted copy is given to the wizard.
        /// </summary>
        private void SnapshotControl(ManagementCvdInfo cvd, TimeZoneInfo timeZoneInfo, IList<ExtendedArchiveInfo> archives)
        {
            if (archives == null || archives.Count == 0)
            {
                snapin.ShowErrorDialog(ManagementStrings.NoSnapshotsAvailableForThisCvd(), ManagementStrings.RevertError());
                return;
            }
            var archives2 = new List<ExtendedArchiveInfo>(archives);
            archives2.Sort(newestFirst);
            archives = archives2;
            IRevertWizardPresenter presenter = ClientEnvironment.CreateRevertWizardPresenter(serverIP, snapin, api, cvd, timeZoneInfo, archives);
            // Lets the wizard ask the list view to switch views, and rebuilds the list when it
            // finishes.
            presenter.GoToView += view.GoToView;
            presenter.AfterWizard += RebuildView;
            presenter.Show();
        }

        private void ProgramFileDiff(IList<ManagementCvdInfo> cvds)
        {
            IList<PvdId> pvdIds = GetPvdIds(cvds);
            // Makes no api call here; the diff presenter receives the PVD ids and is shown
            // directly.
            IReportWindowPresenter presenter = ClientEnvironment.CreateCvdProgramFilesDiff(serverIP, Snapin, pvdIds);
            presenter.Show();
        }

        private void CvdProgramFileInventory(IList<ManagementCvdInfo> cvds)
        {
            IList<PvdId> ids = GetPvdIds(cvds);
            // The report is requested with null as the second argument, and the returned data is
            // opened as an HTML file.
            ASyncInvoke(() => api.CVDProgramFileInventoryReport(ids, null), data => fileServices.OpenHtmlFile(data));
        }

        private void EnforceAllLayers(IList<ManagementCvdInfo> selectedDomainObjects)
        {
            List<PvdId> ids;
            ids = GetPvdIds(selectedDomainObjects);
            IValidateAndExecuteWizardPresenter presenter = GetEnforceWindowPresenter(RebuildView);
            // Enforcement covers only the selected CVDs: the collection list is empty and the last
            // argument is null.
            presenter.Show(ids, new List<CollectionId>(), null);
        }

        private void SetDriverLibrary(IList<ManagementCvdInfo> selectedDomainObjects)
        {
            // The wizard presenter is created before the helper is called, with RebuildView as its
            // completion action.
            SetDriverLibraryHelper.SetDriverLibrary(snapin, selectedDomainObjects,
                SetDriverLibraryWizardPresenter(RebuildView), null);
        }

        /// <summary>
        /// Overrides the base factory so the wizard gets this presenter's server IP and api.
        /// </summary>
        protected override IValidateAndExecuteWizardPresenter SetDriverLibraryWizardPresenter(Action onEnforced)
        {
            return ClientEnvironment.CreateSetDriverLibraryWizardPresenter(Snapin, view.ViewEnvironment.ServerIP, api, onEnforced);
        }

        /// <summary>
        /// Virtual so a subclass can supply a different enforce presenter; onEnforced runs after
        /// enforcement.
        /// </summary>
        protected virtual IValidateAndExecuteWizardPresenter GetEnforceWindowPresenter(Action onEnforced)
        {
            return ClientEnvironment.CreateEnforceBIPresenter(Snapin, view.ViewEnvironment.ServerIP, api, onEnforced);
        }

        private void WakeupContainer(IList<ManagementCvdInfo> selectedDomainObjects)
        {
            // Runs without a confirmation prompt, unlike Restart, and rebuilds the list
            // afterwards.
            ASyncInvoke(() => api.WakeupContainer(GetPvdContainerIds(selectedDomainObjects), true),
                RebuildView);
        }

        private void RestartContainer(IList<ManagementCvdInfo> selectedDomainObjects)
        {
            // Restart is the only container action in this group that asks for confirmation first.
            var shouldContinue = cvdView.ShowConfirmActionMessage(DeviceListViewActions.Restart);
            if (shouldContinue)
            {
                ASyncInvoke(() => api.RestartContainer(GetPvdContainerIds(selectedDomainObjects)), RebuildView);
            }
        }

        private void SysReportContainer(IList<ManagementCvdInfo> selectedDomainObjects)
        {
            IList<ContainerId> pvdIds = GetPvdContainerIds(selectedDomainObjects);
            var sysReportPresenterHelper = new SysReportPresenterHelper(Snapin, view.ViewEnvironment);
            // SysReportCommit is passed as the window's commit callback and receives the window as
            // its argument.
            sysReportPresenterHelper.ShowSysReportWindow(pvdIds, snapin, SysReportCommit);
        }

        /// <summary>
        /// Commit step of the system report window. The earlier error text is cleared first, and a
        /// collection request is built from the window's type, destination, address and
        /// credentials. The window is closed only on success, followed by a jump to the collection
        /// task; errors go to DefaultHandleError together with the window.
        /// </summary>
        private void SysReportCommit(object obj)
        {
            ISysReportWindow reportWindow = (ISysReportWindow)obj;
            reportWindow.ErrorMessage = string.Empty;

            var collectionInfo = new SysreportCollectionInfo(reportWindow.Type, reportWindow.DestinationType,
                reportWindow.RemoteAddress, reportWindow.Username, reportWindow.Password);

            var containerIds = reportWindow.ContainerIds;

            ASyncInvoke(() => api.CollectSysReports(containerIds, collectionInfo), delegate
                {
                    reportWindow.Close();
                    RebuildAndGoToTask(ManagementStrings.CollectSysReport());
                }, e => DefaultHandleError(e, reportWindow));
        }

        private void ResumeContainer(IList<ManagementCvdInfo> selectedDomainObjects)
        {
            // Resume and Suspend differ only in the flag given to AllowNetworkOperations: true
            // here, false below.
            ASyncInvoke(() => api.AllowNetworkOperations(GetPvdContainerIds(selectedDomainObjects), true),
                RebuildView);
        }

        private void SuspendContainer(IList<ManagementCvdInfo> selectedDomainObjects)
        {
            ASyncInvoke(() => api.AllowNetworkOperations(GetPvdContainerIds(selectedDomainObjects), false),
                RebuildView);
        }

        /// <summary>
        /// Shows the collection wizard as a dialog. Only an explicit false result cancels and
        /// closes the presenter; a null or true result commits. Commit runs through ASyncInvoke,
        /// and Close runs in its completion callback.
        /// </summary>
        private void ShowCollectionsAction(ManagementCvdInfo cvd, bool manage)
        {
            ICollectionChooserPresenter presenter;
            ICollectionWindow window = cvdView.CreateCollectionWizard(cvd.PvdId, api, manage, out presenter);
            var result = Snapin.ShowDialog(window);
            if (!result.GetValueOrDefault() && result.HasValue)
            {
                presenter.Close();
                return;
            }

            ASyncInvoke(presenter.Commit, presenter.Close);
        }

        private void CancelBi(IList<ManagementCvdInfo> selectedDomainObjects)
        {
            // Builds a plural message with the count when more than one CVD is selected; otherwise
            // the message names the first CVD.
            string message = selectedDomainObjects.Count > 1
                                     ? ManagementStrings.
                                               YouAreAboutToCancelAllLayersDownloadOnNCvds(selectedDomainObjects.Count)
                                     : ManagementStrings.YouAreAboutToCancelAllLayersDownloadOnCvdN(
                                         selectedDomainObjects[0].Name);
            // Confirms through the snapin with its own title instead of the view's generic
            // confirmation.
            bool shouldContinue =
                view.ViewEnvironment.Snapin.ShowConfirmActionMessage(message, ManagementStrings.CancelPendingLayers());
            if (shouldContinue)
            {
                ASyncInvoke(() => api.CancelPendingLayers(selectedDomainObjects), RebuildView);
            }
        }

        private void WebAccessAction(IList<ManagementCvdInfo> cvds, bool allow)
        {
            // The allow flag picks both the confirmation text and the value sent to the api.
            String sentence = allow ? ManagementStrings.AllowWebAccess() : ManagementStrings.BlockWebAccess();
            Boolean shouldContinue = cvdView.ShowConfirmActionMessage(sentence);
            if (shouldContinue)
            {
                ASyncInvoke(() => api.AllowWebAccess(GetPvdIds(cvds), allow), RebuildView);
            }
        }

        private void AssignBI(IList<ManagementCvdInfo> selectedItems)
        {
            // Thin wrapper that hands off to the virtual InternalAssignBi, so subclasses can
            // change the behaviour.
            InternalAssignBi(selectedItems);
        }

        private void ModifyAppLayers(IList<ManagementCvdInfo> selectedItems)
        {
            // Thin wrapper that hands off to the virtual InternalModifyAppLayers.
            InternalModifyAppLayers(selectedItems);
        }

        protected virtual void RunCvdIntegrity(ManagementCvdInfo cvdInfo)
        {
            IRunCvdIntegrityWizardPresenter integrityPresenter = ClientEnvironment.CreateCvdIntegrityWizardPresenter(Snapin, view.ViewEnvironment.ServerIP, api, RebuildView);
            // The integrity wizard always receives a single-item list holding the chosen CVD.
            integrityPresenter.SetCvds(new List<ManagementCvdInfo> { cvdInfo });
            integrityPresenter.GoToView += view.GoToView;
            integrityPresenter.AfterWizard += RebuildView;
            integrityPresenter.Show();
        }

        protected virtual void ShowAlarm(ManagementCvdInfo cvdInfo)
        {
            IShowAlarmWindowPresenter presenter = ClientEnvironment.CreateShowAlarmWindowPresenter(Snapin,
                view.ViewEnvironment.ServerIP, api, cvdInfo.PvdId);
            presenter.Show();
        }

        protected virtual void InternalModifyAppLayers(IList<ManagementCvdInfo> selectedItems)
        {
            IUpdateLayersWizardPresenter wizardPresenter = ClientEnvironment.CreateModifyLayersWizardPresenter(Snapin,
                view.ViewEnvironment.ServerIP, api);
            // The wizard receives the whole selection and rebuilds the list once it finishes.
            wizardPresenter.SetCvds(selectedItems);
            wizardPresenter.AfterWizard += RebuildView;
            wizardPresenter.Show();
        }

        protected virtual void InternalAssignBi(IList<ManagementCvdInfo> selectedItems)
        {
            IAssignBIWizardPresenter wizardPresenter = ClientEnvironment.CreateAssignBIWizardPresenter(Snapin,
                view.ViewEnvironment.ServerIP, api);
            wizardPresenter.SetCvds(selectedItems);
            wizardPresenter.AfterWizard += RebuildView;
            wizardPresenter.Show();
        }

        private void AssignPolicy(IList<ManagementCvdInfo> selectedItems)
        {
            // The ids are collected before the dialog opens; the reference check tells the policy
            // window whether reference CVDs are among the selection.
            List<PvdId> ids = GetPvdIds(selectedItems);
            bool hasReferenceCvds = selectedItems.Any(isReference);

            ISimpleListSelectionWindowPresenter<PolicyInfo> assignPolicyPresenter =
                ClientEnvironment.CreateAssignPolicyWindowPresenter(Snapin, view.ViewEnvironment.ServerIP, null,
                                                                    hasReferenceCvds);
            // Cancelling the policy window closes its presenter and assigns nothing.
            if (!assignPolicyPresenter.ShowDialog())
            {
                assignPolicyPresenter.Close();
                return;
            }
            PolicyInfo policy = assignPolicyPresenter.SelectedObject;
            // Stops here, closing the window, when the user declines an image-management-only
            // policy for CVDs that have uploads.
            if (StopFromAssigningNoUploadsPolicy(policy, selectedItems))
            {
                assignPolicyPresenter.Close();
                return;
            }
            // The presenter is closed on both success and failure; on failure the exception is
            // rethrown after closing.
            ASyncInvoke(() => AssignPolicy(ids, policy), delegate
                                                                                                       {
                                                                                                           assignPolicyPresenter.Close();
                                                                                                           RebuildView();
                                                                                                       }, e =>
                                                                                                              {
                                                                                                                  assignPolicyPresenter.Close();
                                                                                                                  throw e;
                                                                                                              });
        }

        /// <summary>
        /// Returns true only when the assignment should be stopped. A policy that is not
        /// image-management-only never stops it. Otherwise the user is asked only if some selected
        /// CVD is not image-management-only, and a refusal stops it. Example: if every selected CVD
        /// is image-management-only, hasUploads is false, the &amp;&amp; skips the prompt, and
        /// false is returned.
        /// </summary>
        private bool StopFromAssigningNoUploadsPolicy(PolicyInfo policyInfo, IList<ManagementCvdInfo> selectedItems)
        {
            if (!policyInfo.ImageManagementOnly)
            {
                return false;
            }

            var hasUploads = selectedItems.Any(x => !x.ImageManagementOnly);
            var confirmed = hasUploads && snapin.ShowConfirmActionMessage(ManagementStrings.YouAreGoingToAssignCvdPolicyForImageManagementOnly(),
                ManagementStrings.AssignCvdPolicy());
            return hasUploads && !confirmed;
        }

        /// <summary>
        /// Virtual so a subclass can change how the policy is applied; only the policy's identifier
        /// is sent.
        /// </summary>
        protected virtual void AssignPolicy(IList<PvdId> ids, PolicyInfo policy)
        {
            api.AssignPolicy(ids, policy.PolicyIdentifier);
        }

        private void AddToCollection(IList<ManagementCvdInfo> selectedItems)
        {
            // The ids are gathered once and reused for each chosen collection.
            List<PvdId> ids = GetPvdIds(selectedItems);
            ISimpleMultiListSelectionWindowPresenter<CollectionInfo> multiListSelectionFormPresenter = ClientEnvironment.CreateStaticCollectionPresenter(Snapin, view.ViewEnvironment.ServerIP);
            if (!multiListSelectionFormPresenter.ShowDialog())
            {
                multiListSelectionFormPresenter.Close();
                return;
            }
            var collections = multiListSelectionFormPresenter.SelectedObjects;
            ASyncInvoke(() =>
            {
                // One api call per chosen collection, in selection order. If a call fails, the
                // collections handled before it have already received the CVDs.
                foreach (var collectionInfo in collections)
                {
                    api.AddCVDsToCollection(collectionInfo.CollectionId, ids);
                }
            }, delegate
            {
                // The list is rebuilt before the selection window's presenter is closed.
                RebuildView();
                multiListSelectionFormPresenter.Close();
            });
        }

        #endregion

        #endregion
    }
}

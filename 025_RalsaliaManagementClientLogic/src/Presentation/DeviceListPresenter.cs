/*
 * Base presenter for device (container) lists that handles properties, navigation to a device's
 * CVD, system report collection and filling filter controls. Handlers are attached to the view in
 * the constructor and detached in Close. Server calls run through ASyncInvoke, and their
 * completion callbacks update the view, navigate or close windows. Navigation passes data to the
 * target node through the snap-in's view request arguments for the current server, and
 * ShouldRebuild reads a container from those same arguments.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public abstract class DeviceListPresenter : SimpleListPresenter<ContainerInfo>
    {
        protected readonly IManagementApi api;
        protected readonly IDeviceListView view;

        protected DeviceListPresenter(IDeviceListView view, IManagementApi api, IPagingModel<ContainerInfo> pagingModel, Timer timer)
            : base(view, pagingModel, timer)
        {
            this.api = api;
            this.view = view;
            view.PropertiesAction += ShowProperties;
            view.GoToCvdAction += GoToCvd;
            view.SysReportAction += SysReport;
            view.RefreshFilterControlDataAction += RefreshFilterControlDataAction;
        }

        public override void Close()
        {
            view.PropertiesAction -= ShowProperties;
            view.GoToCvdAction -= GoToCvd;
            view.RefreshFilterControlDataAction -= RefreshFilterControlDataAction;
            view.SysReportAction -= SysReport;
            base.Close();
        }

        private void GoToCvd(ContainerInfo containerInfo)
        {
            PvdId pvdId = containerInfo.PvdId;
            // This local is written by the background lambda and read by the completion lambda,
            // which relies on ASyncInvoke running the completion after the work finishes.
            ManagementCvdInfo cvdInfo = null;
            ASyncInvoke(
                () =>
                    {
                        IList<ManagementCvdInfo> cvdInfos = api.GetCVDs(new List<PvdId> { pvdId });
                        // A CVD is passed on only when exactly one match comes back, and for zero
                        // or several matches the target node receives null.
                        if (cvdInfos.Count == 1)
                        {
                            cvdInfo = cvdInfos[0];
                        }
                    },
                () =>
                    {
                        Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).CvdInfo = cvdInfo;
                        // A device whose PvdRef is true leads to the Archive node, and any other
                        // device leads to its active CVDs.
                        view.ViewEnvironment.GoToNode(containerInfo.PvdRef ? NodeType.Archive : NodeType.ActiveCVDsForDevice);
                    });
        }

        private void SysReport(IList<ContainerInfo> selectedContainers)
        {
            IList<ContainerId> containerIds = GetContainerIds(selectedContainers);
            var helper = new SysReportPresenterHelper(Snapin, view.ViewEnvironment);
            // SysReportCommit is given as the callback and later receives the report window as a
            // plain object.
            helper.ShowSysReportWindow(containerIds, snapin, SysReportCommit);
        }

        private void SysReportCommit(object obj)
        {
            var reportWindow = (ISysReportWindow) obj;
            // Any earlier error text is cleared before a new attempt, so a failed retry shows only
            // the latest error.
            reportWindow.ErrorMessage = string.Empty;
            var collectionInfo = new SysreportCollectionInfo(reportWindow.Type, reportWindow.DestinationType,
                                                             reportWindow.RemoteAddress, reportWindow.Username,
                                                             reportWindow.Password);
            IList<ContainerId> containerIds = reportWindow.ContainerIds;
            ASyncInvoke(() => api.CollectSysReports(containerIds, collectionInfo),
                        () =>
                            {
                                // The window closes only after the server call succeeds, and on
                                // failure it stays open and is passed to DefaultHandleError.
                                reportWindow.Close();
                                RebuildAndGoToTask(ManagementStrings.CollectSysReport());
                            }, e => DefaultHandleError(e, reportWindow));
        }

        protected override bool ShouldRebuild()
        {
            ContainerInfo containerInfo = Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).ContainerInfo;
            // When the request arguments carry a container, the page holding it is loaded instead
            // of a plain rebuild.
            if (containerInfo != null)
            {
                // A container is selected, so go to the container
                GetPageOf(containerInfo);
                return false;
            }

            // No container is selected so just rebuild
            return base.ShouldRebuild();
        }

        private void ShowProperties(ContainerInfo containerInfo)
        {
            // Subclasses choose through DevicePropertiesShowProgramFiles whether program files are
            // shown, and the base class returns false.
            IDevicePropertiesPresenter presenter = ClientEnvironment.CreateDevicePropertiesPresenter(snapin, serverIP, api, containerInfo.ContainerId, DevicePropertiesShowProgramFiles());
            presenter.Show();
        }

        protected virtual bool DevicePropertiesShowProgramFiles()
        {
            return false;
        }

        protected IList<ContainerId> GetContainerIds(IList<ContainerInfo> containers)
        {
            return GetIds(x => x.ContainerId, containers);
        }

        private void RefreshFilterControlDataAction(ElementProperties field, FilterDescription fd, object sender)
        {
            // For each of the three directory fields, AD data is fetched from the server again on
            // every request, and only the matching list of names is passed to the view.
            if (field.Equals(ElementProperties.CONTAINER_AD_GROUP_NAME))
            {
                ASyncInvoke(api.ListAdData,
                            (AdData data) => view.SetFilterControlData(field, fd, data.GetGroupNames(), sender));
            }
            else if (field.Equals(ElementProperties.CONTAINER_AD_ORGANIZATIONAL_UNIT_NAME))
            {
                ASyncInvoke(api.ListAdData,
                            (AdData data) => view.SetFilterControlData(field, fd, data.GetOrganizationalUnitNames(), sender));
            }
            else if (field.Equals(ElementProperties.CONTAINER_AD_DOMAIN_NAME))
            {
                ASyncInvoke(api.ListAdData,
                            (AdData data) => view.SetFilterControlData(field, fd, data.Domains, sender));
            }
            else
            {
                // Other fields get null right away without a server call.
                view.SetFilterControlData(field, fd, null, sender);
            }
        }
    }
}

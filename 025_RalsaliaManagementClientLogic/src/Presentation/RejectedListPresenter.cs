/*
 * Adds a remove action to the device list for rejected containers: once the user confirms, the
 * selected containers' IDs go to the server in one call and the list is rebuilt. The constructor
 * hooks the view's RemoveAction, and Close runs the base close before unhooking it.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;
using Management.ClientCommon;
using Ralsalia.Management.ClientLogic.Views;
using System.Windows.Forms;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class RejectedListPresenter : DeviceListPresenter
    {
        private readonly IRejectedListView rejectedListView;
        private readonly IManagementApi managementApi;
        
        public RejectedListPresenter(IRejectedListView view, IPagingModel<ContainerInfo> pagingModel, IManagementApi api, Timer timer)
            : base(view, api, pagingModel, timer)
        {
            rejectedListView = view;
            managementApi = api;
            rejectedListView.RemoveAction += HandleRemoveAction;
        }

        public override void Close()
        {
            base.Close();
            rejectedListView.RemoveAction -= HandleRemoveAction;
        }

        private void HandleRemoveAction(IList<ContainerInfo> containers)
        {
            bool confirm = rejectedListView.ShowConfirmActionMessage(DeviceListViewActions.Remove);
            if (!confirm)
                return;

            // The selection is turned into IDs before ASyncInvoke, so the server call uses the IDs
            // captured at confirmation time.
            IList<ContainerId> containerIds = GetContainerIds(containers);
            ASyncInvoke(() => managementApi.RemoveContainers(containerIds), RebuildView);
        }
    }
}

/*
 * Presenter for the assigned-device list that connects the view's action events to management API
 * calls and to navigation. The suspend, resume, wakeup, restart and proxy handlers turn the
 * selected containers into ids and hand the API call to ASyncInvoke, with RebuildView as the
 * follow-up step. The navigation handlers store data in the snapin's view request args for the
 * current server IP and then go to the Device node. AddFilter, run on each Show, turns any stored
 * Devices into a container-id filter and then clears them. Every handler subscribed in the
 * constructor is removed again in Close.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Resources;
using Ralsalia.Management.ClientLogic.Views;

namespace Ralsalia.Management.ClientLogic.Presentation
{
	public class AssignedListPresenter : DeviceListPresenter
	{
		/// <summary>
		/// The same API object that is passed to the base; the container actions call through this
		/// field.
		/// </summary>
		private readonly IManagementApi deviceApi;
		private readonly IAssignedListView assignedListView;

		public AssignedListPresenter(IAssignedListView listView, IPagingModel<ContainerInfo> pagingModel, IManagementApi api, Timer timer)
			: base(listView, api, pagingModel, timer)
		{
			deviceApi = api;
			assignedListView = listView;
			// Each subscription here has a matching removal in Close, so adding a handler here
			// needs a removal there too.
			assignedListView.SuspendAction += SuspendContainer;
			assignedListView.ResumeAction += ResumeContainer;
			assignedListView.WakeupAction += WakeupContainer;
			assignedListView.RestartAction += RestartContainer;
			assignedListView.ShowPotentialBrsAction += ShowPotentialBrs;
			assignedListView.ProxyAction += ProxyContainer;
			assignedListView.GoToProxyAction += GoToProxy;
			assignedListView.Show += AddFilter;
		}

		public override void Close()
		{
			assignedListView.SuspendAction -= SuspendContainer;
			assignedListView.ResumeAction -= ResumeContainer;
			assignedListView.WakeupAction -= WakeupContainer;
			assignedListView.RestartAction -= RestartContainer;
			assignedListView.ShowPotentialBrsAction -= ShowPotentialBrs;
			assignedListView.ProxyAction -= ProxyContainer;
			assignedListView.GoToProxyAction -= GoToProxy;
			assignedListView.Show -= AddFilter;
			// Base cleanup runs only after this class's handlers are detached.
			base.Close();
		}

		/// <summary>
		/// If the container has no BranchReflectorId, brInfo stays null, and that null is still
		/// stored before navigation.
		/// </summary>
		private void GoToProxy(ContainerInfo containerInfo)
		{
			ContainerId brContainerId = containerInfo.BranchReflectorId;
			ContainerInfo brInfo = null;

			ASyncInvoke(
				() =>
				{
					if (brContainerId != null)
						brInfo = api.GetContainerInfo(brContainerId);
				},
				() =>
				{
					// The result is stored under this server's request args before GoToNode is
					// called.
					Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).ContainerInfo = brInfo;
					view.ViewEnvironment.GoToNode(Management.Common.NodeType.Device);
				});
		}

		private void ShowPotentialBrs(IList<ContainerInfo> selectedContainers)
		{
			// Only the first selected container is used, so at least one selection is assumed.
			IPotentialBrsPresenter potentialBrsPresenter = ClientEnvironment.CreatePotentialBrsPresenter(snapin, serverIP, api, selectedContainers[0].ContainerId, selectedContainers[0].BranchReflectorId);
			object[] devices = potentialBrsPresenter.Show();
			// An empty result from the dialog leaves the current view as it is; otherwise the
			// devices wait in the request args for AddFilter.
			if (devices.Length > 0)
			{
				Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).Devices = devices;
				view.ViewEnvironment.GoToNode(Management.Common.NodeType.Device);
			}
		}

		private void ProxyContainer(IList<ContainerInfo> selectedContainers, bool proxy)
		{
			IList<ContainerId> containerIds = GetContainerIds(selectedContainers);

			string disableConfirmation = ManagementStrings.DisableProxy();

			// Only disabling asks for confirmation; enabling goes straight to the API, and
			// declining returns without any call.
			if (!proxy && !view.ShowConfirmActionMessage(disableConfirmation, ManagementStrings.DisablBranchReflectorConfirmationAction()))
				return;

			ASyncInvoke(
				() => deviceApi.EnableBranchReflector(containerIds, proxy),
				RebuildView);
		}

		private void WakeupContainer(IList<ContainerInfo> selectedContainers)
		{
			IList<ContainerId> containerIds = GetContainerIds(selectedContainers);

			ASyncInvoke(
				() => deviceApi.WakeupContainer(containerIds, true),
				RebuildView);
		}

		private void RestartContainer(IList<ContainerInfo> selectedContainers)
		{
			if (view.ShowConfirmActionMessage(DeviceListViewActions.Restart))
			{
				IList<ContainerId> containerIds = GetContainerIds(selectedContainers);

				ASyncInvoke(
					() => deviceApi.RestartContainer(containerIds),
					RebuildView);
			}
		}

		private void ResumeContainer(IList<ContainerInfo> selectedContainers)
		{
			IList<ContainerId> containerIds = GetContainerIds(selectedContainers);

			// Resume and Suspend share AllowNetworkOperations and differ only in the flag, true
			// here.
			ASyncInvoke(
				() => deviceApi.AllowNetworkOperations(containerIds, true),
				RebuildView);
		}

		private void SuspendContainer(IList<ContainerInfo> selectedContainers)
		{
			IList<ContainerId> containerIds = GetContainerIds(selectedContainers);

			ASyncInvoke(
				() => deviceApi.AllowNetworkOperations(containerIds, false),
				RebuildView);
		}

		/// <summary>
		/// Example: if ShowPotentialBrs stored devices [a, b], the next Show filters the list to
		/// CONTAINER_ID In [a, b]. Devices is cleared on both branches, so a later Show does not
		/// apply the filter again.
		/// </summary>
		private void AddFilter()
		{
			if (view.ViewEnvironment.Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).Devices != null &&
			    view.ViewEnvironment.Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).Devices.Length > 0)
			{
				SetFilters(new List<FilterDescription>
				{
					new FilterDescription(ElementProperties.CONTAINER_ID, QueryFilterOperator.In,
					  view.ViewEnvironment.Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).Devices)
				});
				view.ViewEnvironment.Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).Devices = null;
			}
			else
			{
				view.ViewEnvironment.Snapin.GetViewRequestArgs(view.ViewEnvironment.ServerIP).Devices = null;
			}

		}

	}
}

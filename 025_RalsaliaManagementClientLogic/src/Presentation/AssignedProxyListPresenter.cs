/*
 * Adds branch-reflector actions to the assigned-list presenter: pause, rebuild local cache,
 * configure and viewing the devices that use a reflector. Configure fetches the reflector's
 * subnets and fixed drives through ASyncInvoke, then opens a config window whose validate and
 * commit events come back to this class. On commit, the API call is made first, and only then is
 * the window closed and the list rebuilt. Close detaches this class's four handlers before the
 * base detaches its own.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Windows;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Resources;
using Ralsalia.Common.Filter;
using Ralsalia.Management.ClientLogic.Views;

namespace Ralsalia.Management.ClientLogic.Presentation
{
	public class AssignedProxyListPresenter : AssignedListPresenter
	{
		private readonly IAssignedProxyListView assignedProxyListView;
		/// <summary>
		/// Holds the same API object that is passed to the base.
		/// </summary>
		private readonly IManagementApi deviceApi;

		public AssignedProxyListPresenter(IAssignedProxyListView assignedProxyListView, IPagingModel<ContainerInfo> pagingModel, IManagementApi api, Timer timer)
			: base(assignedProxyListView, pagingModel, api, timer)
		{
			this.assignedProxyListView = assignedProxyListView;
			deviceApi = api;
			assignedProxyListView.PauseProxyAction += PauseProxyContainer;
			assignedProxyListView.RebuildLocalCacheAction += RebuildLocalCache;
			assignedProxyListView.ConfigureAction += ConfigureAction;
			assignedProxyListView.ViewPeersAction += ViewDevicesAction;
		}

		public override void Close()
		{
			assignedProxyListView.PauseProxyAction -= PauseProxyContainer;
			assignedProxyListView.RebuildLocalCacheAction -= RebuildLocalCache;
			assignedProxyListView.ConfigureAction -= ConfigureAction;
			assignedProxyListView.ViewPeersAction -= ViewDevicesAction;
			base.Close();
		}

		/// <summary>
		/// Both lookups finish in the first delegate, so the window is built with the subnets and
		/// the drive list already loaded.
		/// </summary>
		private void ConfigureAction(ContainerInfo container)
		{
			string[] subnetList = null;
			List<DriveInformation> drives = null;
			ASyncInvoke(
				() =>
				{
					subnetList = api.GetBranchReflectorSubnets(container.ContainerId);
					drives = api.GetContainerCharacteristics(container.ContainerId).MachineInventory.FixedDrives.ToList();
				},
				() =>
				{
					IBrConfigWindow configWindow = assignedProxyListView.CreateBrConfigWindow(container, subnetList, drives);
					// Handlers are attached to each newly created window, so every Configure
					// dialog validates and commits through this presenter.
					configWindow.OnCommit += OnBrConfigCommit;
					configWindow.OnValidate += OnBrConfigValidate;
					Snapin.ShowDialog(configWindow);

				});
		}

		/// <summary>
		/// Both numeric fields are trimmed and must parse as int. The error message names only the
		/// first failing field, in the order connections, cache size, subnets. Example:
		/// MaxConnections " 10 " with CacheSize "abc" reports the cache-size message and returns
		/// false.
		/// </summary>
		private static bool OnBrConfigValidate(object sender)
		{
			IBrConfigWindow configWindow = (IBrConfigWindow)sender;
			int maxConn;
			bool validMaxConn = int.TryParse(configWindow.MaxConnections.Trim(), out maxConn);
			bool validCacheSize = int.TryParse(configWindow.CacheSize.Trim(), out maxConn);
			bool validSubnets = ValidateSubnets(configWindow.AdditionalNetworks);

			if (!validMaxConn)
				configWindow.ErrorMessage = ManagementStrings.InvalidValueFor(ManagementStrings.BranchReflectorMaxConnections());
			else if (!validCacheSize)
				configWindow.ErrorMessage = ManagementStrings.InvalidValueFor(ManagementStrings.BranchReflectorCacheSize());
			else if (!validSubnets)
				configWindow.ErrorMessage = ManagementStrings.InvalidValueFor(ManagementStrings.BranchReflectorSubnets());
			else
				configWindow.ErrorMessage = string.Empty;

			return validMaxConn && validCacheSize && validSubnets;
		}

		/// <summary>
		/// Every entry must pass VerifyV4AddressMask, and an empty array counts as valid.
		/// </summary>
		private static bool ValidateSubnets(string[] subnets)
		{
			foreach (var subnet in subnets)
			{
				if (!NetUtils.VerifyV4AddressMask(subnet))
					return false;
			}

			return true;
		}

		private void OnBrConfigCommit(object sender)
		{
			// All values are read from the window before ASyncInvoke, so the API delegate uses
			// only captured locals.
			IBrConfigWindow window = (IBrConfigWindow)sender;
			ContainerId containerId = window.ContainerId;
			int maxConn = int.Parse(window.MaxConnections);
			int cacheSizeInGb = int.Parse(window.CacheSize);
			string[] subnets = window.AdditionalNetworks;
			string cacheDrive = window.CacheDrive;

			ASyncInvoke(
				() => api.ConfigureBranchReflector(containerId, maxConn, cacheSizeInGb, subnets, cacheDrive),
				 () =>
				 {
					 // The window stays open until the configure call completes, and then the list
					 // is refreshed.
					 window.Close();
					 RebuildView();
				 });
		}

		private void PauseProxyContainer(IList<ContainerInfo> selectedContainers, bool pause)
		{
			IList<ContainerId> containerIds = GetContainerIds(selectedContainers);

			// The pause flag is passed through unchanged, so the same handler both pauses and
			// resumes.
			ASyncInvoke(
				() => deviceApi.PauseBranchReflector(containerIds, pause),
				RebuildView);
		}

		private void RebuildLocalCache(IList<ContainerInfo> selectedContainers)
		{
			IList<ContainerId> containerIds = GetContainerIds(selectedContainers);

			ASyncInvoke(
				() => deviceApi.RebuildLocalCache(containerIds),
				RebuildView);
		}

		/// <summary>
		/// Opens a modal list of the devices whose branch reflector id equals this container's id.
		/// The subview is created without being shown, then filtered, then shown.
		/// </summary>
		private void ViewDevicesAction(ContainerInfo containerInfo)
		{
			IExtendedSimpleListSelectionWindow browseWindow = ClientEnvironment.FormFactory.CreateSimpleListSelectionWindow(null);
			browseWindow.WindowTitle = ManagementStrings.ProxyCvds();
			browseWindow.Description = ManagementStrings.ViewProxyCvdsDesc(containerInfo.MachineName);
			browseWindow.HideButtons();
			IPresenter treeDuplicatePresenter;
			ISimpleDeviceListView treeDuplicatesView = ClientEnvironment.InitSubviewStrategy().InitSubViewNoShow<SimpleProxyDeviceListView, ISimpleDeviceListView, ContainerInfo>(browseWindow.ContainerGridControl, out treeDuplicatePresenter, snapin, serverIP);

			// Filter by proxy ContainerId
			FilterDescription proxyFilter = new FilterDescription(ElementProperties.CONTAINER_BRANCH_REFLECTOR_ID, QueryFilterOperator.Eq, containerInfo.ContainerId.Id);

			ISimpleDeviceListPresenter treeDuplicatesPresenter = (ISimpleDeviceListPresenter)treeDuplicatePresenter;
			// The filter is set before OnShow, so the subview's first display is already limited
			// to this reflector's devices.
			treeDuplicatesPresenter.SetApplicationFilter(FilterExpressions.And(proxyFilter));
			treeDuplicatesView.OnShow();
			Snapin.ShowDialog(browseWindow);
			// Runs once the modal dialog returns and closes the subview that was created for this
			// one dialog.
			treeDuplicatesView.Close();
		}
	}
}

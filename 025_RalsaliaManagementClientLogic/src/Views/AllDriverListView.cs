/*
 * Shows every driver known to the management server as a paged list, and offers import,
 * add-to-folder and delete commands according to the user's permissions. OnInitialize builds a
 * paging model over the server's full driver query and gives it, with the server API and a timer,
 * to AllDriverListPresenter. It then registers the actions. The menu commands raise the
 * AddToFolderAction and DeleteDriversAction events for subscribers to handle. Selection changes
 * enable or disable the item actions, and ShowConfirmDeleteMessage builds the delete prompt from
 * the chosen drivers.
 */
using System;
using System.Collections.Generic;

using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Presentation;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Views
{
	public class AllDriverListView : BaseDriverListView, IAllDriverListView
	{
		private IClientAction deleteAction;
		private IClientAction addToFolderAction;
		private Action _addToFolderAction;
		private Action<IList<DriverInfo>> _deleteDriversAction;

		public override IPresenter OnInitialize()
		{
			base.OnInitialize();

			// The model pages through the server's driver query, matches rows with the identity
			// and content comparers, and copies items with a reflection-based copier.
			PagingModel<DriverInfo, DriverId> proxy =
				new PagingModel<DriverInfo, DriverId>(
					SnapIn.ManagementApi((
						(IManagementViewEnvironment)ViewEnvironment).ServerIP).CreateDriversQuery(),
						PageProperties,
						new DriverInfoIdentityComparer(),
						new DriverInfoContentComparer(this),
						new DriverIdentityExtractor(),
						new ReflectionObjectCopier<DriverInfo>());
			AllDriverListPresenter presenter = new AllDriverListPresenter(
				this, SnapIn.ManagementApi(((IManagementViewEnvironment)ViewEnvironment).ServerIP), proxy, new System.Windows.Forms.Timer());
			InitializeActions();

			return presenter;
		}

		/// <summary>
		/// Each action is added only when the user holds the matching permission on this server.
		/// Otherwise its field stays null, which OnSelectionChanged checks for.
		/// </summary>
		protected override void InitializeActions()
		{
			base.InitializeActions();

			bool driverImportEnable =
				UserActionPermissions.ActionPermission(
					((IManagementViewEnvironment)ViewEnvironment).ServerIP, UserActions.ImportDriver);
			if (driverImportEnable)
			{
				AddTreeViewNodeAndToolbarAction(ManagementStrings.ImportDrivers() + "...", ManagementStrings.ImportDrivers(), OnImportAction, ToolbarIcon.Add);
			}

			bool actionDriverFoldersAssign =
				UserActionPermissions.ActionPermission(
					((IManagementViewEnvironment)ViewEnvironment).ServerIP, UserActions.ManageFolders);
			if (actionDriverFoldersAssign)
			{
				addToFolderAction = AddListViewItemContextMenuAction(ManagementStrings.AddDriversToFolder() + "...", OnAddToFolderAction);
			}

			bool actionDriverRepositoryCleanup =
				UserActionPermissions.ActionPermission(
					((IManagementViewEnvironment)ViewEnvironment).ServerIP, UserActions.DeleteDriver);
			if (actionDriverRepositoryCleanup)
			{
				deleteAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.DeleteDriver(), OnDeleteAction, ToolbarIcon.Delete);
			}
		}

		public event Action AddToFolderAction
		{
			add { _addToFolderAction += value; }
			remove { _addToFolderAction -= value; }
		}

		/// <summary>
		/// Raising with no subscribers does nothing.
		/// </summary>
		private void OnAddToFolderAction()
		{
			if (_addToFolderAction != null)
				_addToFolderAction();
		}

		protected override void OnSelectionChanged()
		{
			base.OnSelectionChanged();

			IList<DriverInfo> selectedDriverInfos = GetSelectedDomainObjects();
			// Both item actions are enabled only while at least one driver is selected. The null
			// checks cover actions that were withheld for lack of permission.
			if (deleteAction != null)
				deleteAction.Enabled = selectedDriverInfos.Count > 0;
			if (addToFolderAction != null)
				addToFolderAction.Enabled = selectedDriverInfos.Count > 0;
		}

		public event Action<IList<DriverInfo>> DeleteDriversAction
		{
			add { _deleteDriversAction += value; }
			remove { _deleteDriversAction -= value; }
		}

		/// <summary>
		/// Sends the drivers selected at the moment of the click.
		/// </summary>
		private void OnDeleteAction()
		{
			if (_deleteDriversAction != null)
				_deleteDriversAction(GetSelectedDomainObjects());
		}

		/// <summary>
		/// Reads driverInfos[0], so the list must hold at least one driver. The prompt names the
		/// first driver by provider and class name, gives the count, and picks the singular or
		/// plural folder notice; three selected drivers give a count of 3 and the plural notice. It
		/// returns what ShowConfirmRemoveMessage returns.
		/// </summary>
		public bool ShowConfirmDeleteMessage(IList<DriverInfo> driverInfos)
		{
			return ShowConfirmRemoveMessage(
				(driverInfos[0].Provider + " " + driverInfos[0].ClassName),
				driverInfos.Count,
				driverInfos.Count == 1 ?
				ManagementStrings.DriverWillBeRemovedFromFolders() : ManagementStrings.DriversWillBeRemovedFromFolders());
		}
	}
}

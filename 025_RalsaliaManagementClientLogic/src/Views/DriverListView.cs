/*
 * Shows the drivers in one folder as a paged list and offers folder and folder-membership
 * commands. OnInitialize reads the folder id from the tree node's tag and builds a paging model
 * over that folder's driver query. It passes the model and the id to DriverListPresenter. The
 * commands raise events for subscribers: add, rename or remove a folder, and add or remove
 * drivers. RebuildTree and ShowConfirmDeleteMessage are the calls back into the view that refresh
 * the folder tree and confirm a folder delete.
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
	public class DriverListView : BaseDriverListView, IDriverListView, ITreeNodeListView<DriverInfo>
	{
		private IClientAction removeAction;
		private Action _addAction;
		private Action<string> _renameAction;
		private Action _removeAction;
		private Action _addDriversAction;
		private Action<IList<DriverInfo>> _removeDriversAction;

		public override IPresenter OnInitialize()
		{
			base.OnInitialize();

			// The node's ITEM_ID tag must hold a folder id that parses. The id scopes both the
			// query and the presenter.
			FolderId folderId = FolderId.Parse(ViewEnvironment.GetNodeTag(NodeTagProperties.ITEM_ID));

			PagingModel<DriverInfo, DriverId> proxy =
				new PagingModel<DriverInfo, DriverId>(
					SnapIn.ManagementApi(
						((IManagementViewEnvironment)ViewEnvironment).ServerIP).CreateFolderDriversQuery(folderId),
					PageProperties,
					new DriverInfoIdentityComparer(),
					new DriverInfoContentComparer(this),
					new DriverIdentityExtractor(),
					new ReflectionObjectCopier<DriverInfo>());

			DriverListPresenter presenter = new DriverListPresenter(folderId,
				this, SnapIn.ManagementApi(((IManagementViewEnvironment)ViewEnvironment).ServerIP), proxy, new System.Windows.Forms.Timer());
			InitializeActions();

			return presenter;
		}

		/// <summary>
		/// Without the folder management permission no action is added here and removeAction stays
		/// null. Import also needs the driver import permission.
		/// </summary>
		protected override void InitializeActions()
		{
			base.InitializeActions();

			if (!UserActionPermissions.ActionPermission(((IManagementViewEnvironment)ViewEnvironment).ServerIP, UserActions.ManageFolders))
			{
				return;
			}

			AddTreeViewNodeAction(ManagementStrings.AddFolder() + "...", ManagementStrings.AddFolder(), OnAddAction, ToolbarIcon.Add);
			AddTreeViewNodeAction(ManagementStrings.RenameFolder() + "...", ManagementStrings.RenameFolder(), OnRenameAction, ToolbarIcon.Edit);
			AddTreeViewNodeAction(ManagementStrings.RemoveFolder(), ManagementStrings.RemoveFolder(), OnRemoveAction, ToolbarIcon.Delete);
			AddTreeViewNodeAndToolbarAction(ManagementStrings.AddDrivers() + "...", ManagementStrings.AddDrivers(), OnAddDriversAction, ToolbarIcon.Add);

			bool driverImportEnable =
				UserActionPermissions.ActionPermission(
					((IManagementViewEnvironment)ViewEnvironment).ServerIP, UserActions.ImportDriver);
			if (driverImportEnable)
			{
				AddTreeViewNodeAndToolbarAction(ManagementStrings.ImportDrivers() + "...", ManagementStrings.ImportDrivers(), OnImportAction, ToolbarIcon.Add);
			}

			// Removes the selected drivers from this folder. OnSelectionChanged enables it only
			// while a driver is selected.
			removeAction = AddListViewItemContextMenuAndToolbarAction(ManagementStrings.RemoveDriversFolderFolder(), OnRemoveDriversAction, ToolbarIcon.Delete);
		}

		protected override void OnSelectionChanged()
		{
			base.OnSelectionChanged();

			IList<DriverInfo> selectedDriverInfos = GetSelectedDomainObjects();
			if (removeAction != null)
				removeAction.Enabled = selectedDriverInfos.Count > 0;
		}

		public event Action AddAction
		{
			add { _addAction += value; }
			remove { _addAction -= value; }
		}

		public event Action<string> RenameAction
		{
			add { _renameAction += value; }
			remove { _renameAction -= value; }
		}

		public event Action RemoveAction
		{
			add { _removeAction += value; }
			remove { _removeAction -= value; }
		}

		public event Action AddDriversAction
		{
			add { _addDriversAction += value; }
			remove { _addDriversAction -= value; }
		}

		public event Action<IList<DriverInfo>> RemoveDriversAction
		{
			add { _removeDriversAction += value; }
			remove { _removeDriversAction -= value; }
		}

		private void OnAddAction()
		{
			if (_addAction != null)
				_addAction();
		}

		private void OnRenameAction()
		{
			// Passes the tree node's current display name to subscribers.
			if (_renameAction != null)
				_renameAction(ViewEnvironment.GetNode().DisplayName);
		}

		private void OnRemoveAction()
		{
			if (_removeAction != null)
				_removeAction();
		}

		private void OnRemoveDriversAction()
		{
			// Passes the drivers selected at the moment of the click.
			if (_removeDriversAction != null)
				_removeDriversAction(GetSelectedDomainObjects());
		}

		private void OnAddDriversAction()
		{
			if (_addDriversAction != null)
				_addDriversAction();
		}

		/// <summary>
		/// Copies the folders into a new list, then hands them with this server's address to the
		/// snap-in's tree presenter, which rebuilds the folder tree.
		/// </summary>
		public void RebuildTree(IList<FolderInfo> folders)
		{
			((IManagementViewEnvironment)this.ViewEnvironment).Snapin.Loader.TreePresenter.RebuildFolderTree(
				new List<FolderInfo>(folders), ((IManagementViewEnvironment)ViewEnvironment).ServerIP);
		}

		/// <summary>
		/// Asks about deleting this folder, naming it by its node and giving a count of 1, with a
		/// warning that child folders and drivers are deleted too. Returns what
		/// ShowConfirmRemoveMessage returns.
		/// </summary>
		public bool ShowConfirmDeleteMessage()
		{
			return ShowConfirmRemoveMessage(
				ViewEnvironment.GetNode().DisplayName,
				1,
				ManagementStrings.ChildFoldersAndDriversWillBeDeleted());
		}

		/// <summary>
		/// Confirmation texts call the item a folder or folders, because this view's delete targets
		/// folders.
		/// </summary>
		protected override string GetTypeName(bool isMultiple)
		{
			return isMultiple ? ManagementStrings.Folders() : ManagementStrings.Folder();
		}
	}
}

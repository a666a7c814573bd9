/*
 * Presents the drivers of one folder and manages that folder. It can add a subfolder, rename or
 * remove the folder, add drivers chosen in a selection dialog, and remove or delete selected
 * drivers. The constructor subscribes to five view events, and Close removes the same five before
 * the base Close. Each server call goes through ASyncInvoke, and success ends in RebuildView. The
 * override refreshes the folder tree first and then the base list, because folder operations
 * change the tree too. Rename and add use a simple field window that stays open with an error
 * until a call succeeds.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Actions;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class DriverListPresenter : BaseDriverListPresenter
    {
        /// <summary>
        /// Target of driver add and remove calls and of rename and remove. It is also the parent
        /// for new subfolders.
        /// </summary>
        private readonly FolderId folderId;

        private readonly IManagementApi api;

        private readonly IDriverListView driverListView;

        public DriverListPresenter(FolderId folderId, IDriverListView driverListView, IManagementApi api, IPagingModel<DriverInfo> pagingModel, Timer timer)
            : base(driverListView, api, pagingModel, timer)
        {
            this.folderId = folderId;
            this.api = api;
            this.driverListView = driverListView;

            driverListView.AddAction += AddAction;
            driverListView.RenameAction += RenameAction;
            driverListView.RemoveAction += RemoveAction;
            driverListView.AddDriversAction += AddDriversAction;
            driverListView.RemoveDriversAction += RemoveDriversAction;
        }

        private void AddDriversAction()
        {
            // The selection presenter is closed in all three cases: cancel, success and failure.
            ISimpleMultiListSelectionWindowPresenter<DriverInfo> driverSelectionListPresenter = ClientEnvironment.CreateDriverSelectionListPresenter(Snapin, driverListView.ViewEnvironment.ServerIP);

            var driversSelected = driverSelectionListPresenter.ShowDialog();
            if (!driversSelected)
            {
                driverSelectionListPresenter.Close();
                return;
            }

            var driverIds = GetIds(driver => driver.DriverId, driverSelectionListPresenter.SelectedObjects);

            ASyncInvoke(() => api.AddDriversToFolder(folderId, driverIds), () =>
            {
                driverSelectionListPresenter.Close();
                // Rebuild view if selection added
                RebuildView();
            }, e =>
            {
                driverSelectionListPresenter.Close();
                throw e;
            });
        }


        private void RemoveDriversAction(IList<DriverInfo> drivers)
        {
            string message;

            // The wording follows the count: one driver uses RemoveDriverCompletly, and two or
            // more use RemoveDriversCompletly.
            if (drivers.Count > 1)
            {
                message = ManagementStrings.RemoveDriversCompletly();
            }
            else
            {
                message = ManagementStrings.RemoveDriverCompletly();
            }

            // There are three outcomes. Null (cancel) returns at once, true deletes the drivers
            // entirely, and false only removes them from this folder. The ids are gathered only
            // after a cancel has been ruled out.
            bool? res1 = Snapin.ShowConfirmOrCancelActionMessage(message, ManagementStrings.RemoveDriversFolderFolder());
            if (!res1.HasValue)
            {
                return;
            }

            var driverIds = GetIds(driver => driver.DriverId, drivers);

            if (res1.Value == true)
            {
                ASyncInvoke(() => api.DeleteDrivers(driverIds), RebuildView);
            }
            else
            {
                ASyncInvoke(() => api.RemoveDriversFromFolder(folderId, driverIds), RebuildView);
            }
        }

        private void RemoveAction()
        {
            var res = driverListView.ShowConfirmDeleteMessage();


            if (res)
            {
                // Removes this folder itself, not only its drivers, and then rebuilds.
                ASyncInvoke(() => api.RemoveFolder(folderId), RebuildView);    
            }
        }

        private void RenameAction(string name)
        {
            ISimpleFieldWindow simpleFieldWindow = driverListView.CreateSimpleFieldWindow(ManagementStrings.RenameFolder(),
                ManagementStrings.RenameFolder(),
                ManagementStrings.Name(),
                name);

            simpleFieldWindow.OnCommit += OnRenameCommit;
            // The lambda captures the window, so each window detaches its own commit handler when
            // it closes.
            simpleFieldWindow.Closing += (s, e) => { simpleFieldWindow.OnCommit -= OnRenameCommit; };

            Snapin.ShowDialog(simpleFieldWindow);
        }

        private void AddAction()
        {
            ISimpleFieldWindow simpleFieldWindow = driverListView.CreateSimpleFieldWindow(ManagementStrings.AddFolder(), ManagementStrings.AddFolder(), ManagementStrings.Name());
            simpleFieldWindow.OnCommit += OnAddCommit;
            simpleFieldWindow.Closing += (s, e) => { simpleFieldWindow.OnCommit -= OnAddCommit; };
            Snapin.ShowDialog(simpleFieldWindow);
        }

        private void OnRenameCommit(object sender)
        {
            var simpleFieldWindow = (ISimpleFieldWindow)sender;
            var name = simpleFieldWindow.TextField;
            // Clears any earlier error before the retry. On success the window closes and the view
            // rebuilds. On failure DefaultHandleError receives the window, which stays open.
            simpleFieldWindow.ErrorMessage = string.Empty;
            ASyncInvoke(() => api.RenameFolder(folderId, name), () =>
            {
                simpleFieldWindow.Close();
                RebuildView();
            }, 
            e => DefaultHandleError(e, simpleFieldWindow));
        }

        private void OnAddCommit(object sender)
        {
            var simpleFieldWindow = (ISimpleFieldWindow)sender;
            string name = simpleFieldWindow.TextField;
            simpleFieldWindow.ErrorMessage = string.Empty;
            // The new folder is created with this folder as its parent.
            ASyncInvoke(() => api.AddFolder(name, folderId)
            
            , () =>
            {
                simpleFieldWindow.Close();
                RebuildView();
            }, 
            e => DefaultHandleError(e, simpleFieldWindow));
        }

        public override void Close()
        {
            driverListView.AddAction -= AddAction;
            driverListView.RenameAction -= RenameAction;
            driverListView.RemoveAction -= RemoveAction;
            driverListView.AddDriversAction -= AddDriversAction;
            driverListView.RemoveDriversAction -= RemoveDriversAction;
            base.Close();
        }

        protected override FolderId FolderId
        {
            get { return folderId; }
        }

        private void UpdateFolderTree()
        {
            IList<FolderInfo> folders = null;

            // The work lambda assigns folders, and the success callback reads the list and
            // rebuilds the view's tree from it.
            ASyncInvoke(() => { folders = api.ListAllFolders(); }, () => driverListView.RebuildTree(folders));
        }

        public override void RebuildView()
        {
            UpdateFolderTree();
            base.RebuildView();
        }
    }
}

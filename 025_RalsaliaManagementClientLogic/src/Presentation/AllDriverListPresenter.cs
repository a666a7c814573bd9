/*
 * Presents the list of drivers that belong to no particular folder and adds delete and
 * add-to-folder commands to BaseDriverListPresenter. The constructor subscribes to the view's two
 * action events, and Close removes them before the base Close runs. Add-to-folder opens a folder
 * selection window and wires its Commiting, Loading and Closing events for that window only. On
 * commit, the drivers selected in the view are added to each chosen folder through one ASyncInvoke
 * call. Server fault errors are then shown on the window, and any other exception is rethrown.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Windows.Forms;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class AllDriverListPresenter : BaseDriverListPresenter
    {
        private readonly IManagementApi api;
        private readonly IAllDriverListView allDriverListView;

        public AllDriverListPresenter(IAllDriverListView allDriverListView, IManagementApi api, IPagingModel<DriverInfo> pagingModel, Timer timer) : base(allDriverListView, api, pagingModel, timer)
        {
            this.api = api;
            this.allDriverListView = allDriverListView;

            allDriverListView.DeleteDriversAction += DeleteDriversAction;
            allDriverListView.AddToFolderAction += AddToFolderAction;
        }

        private void AddToFolderAction()
        {
            // A new selection window is created on each invocation. OnAddToFolderClosing detaches
            // its three handlers, so they do not stay attached after the window closes.
            IFolderSelectionWindowPresenter folderSelectionWindowPresenter = ClientEnvironment.CreateFolderSelectionWindowPresenter(serverIP, Snapin);
            folderSelectionWindowPresenter.Commiting += OnAddToFolderCommitting;
            folderSelectionWindowPresenter.Loading += OnAddToFolderLoading;
            folderSelectionWindowPresenter.Closing += OnAddToFolderClosing;
            folderSelectionWindowPresenter.Show();
        }

        private void OnAddToFolderClosing(IFolderSelectionWindowPresenter folderSelectionWindowPresenter)
        {
            folderSelectionWindowPresenter.Commiting -= OnAddToFolderCommitting;
            folderSelectionWindowPresenter.Loading -= OnAddToFolderLoading;
            folderSelectionWindowPresenter.Closing -= OnAddToFolderClosing;
        }

        private static void OnAddToFolderLoading(IFolderSelectionWindowPresenter folderSelectionWindowPresenter)
        {
            folderSelectionWindowPresenter.WindowTitle = ManagementStrings.AddDriversToFolder();
            folderSelectionWindowPresenter.WindowDescription = ManagementStrings.SelectFoldersToAddDrivers();
        }

        private void OnAddToFolderCommitting(IFolderSelectionWindowPresenter folderSelectionWindowPresenter)
        {
            // Drivers and folder ids are read here, before ASyncInvoke, so the work lambda uses
            // these captured values. If the call succeeds, the window is closed. If it fails,
            // HandleException runs.
            var selectedDrivers = allDriverListView.GetSelectedDomainObjects();
            var driverIds = GetIds(d => d.DriverId, selectedDrivers);

            var folderIds = folderSelectionWindowPresenter.SelectedFolderIds;
            ASyncInvoke(() =>
            {
                // Each folder gets its own AddDriversToFolder call. A throw from any call ends the
                // loop, so the remaining folders are not processed.
                foreach (var folderId in folderIds)
                {
                    api.AddDriversToFolder(folderId, driverIds);
                }
            }, folderSelectionWindowPresenter.Close, e => HandleException(folderSelectionWindowPresenter, e));
        }

        /// <summary>
        /// Only FaultException&lt;ManagementServerFaultCode&gt; becomes a message on the window,
        /// which stays open. Anything else is rethrown. A null string from GetErrString is shown as
        /// empty.
        /// </summary>
        private static void HandleException(IFolderSelectionWindowPresenter folderSelectionWindowPresenter, System.Exception e)
        {
            if (!(e is FaultException<ManagementServerFaultCode>))
            {
                throw e;
            }

            var errString = GetErrString(e);
            folderSelectionWindowPresenter.ErrorMessage = errString ?? string.Empty;
        }

        private void DeleteDriversAction(IList<DriverInfo> drivers)
        {
            // The user confirms first. The ids are sent only on a yes, and RebuildView then
            // reloads the list.
            var res = allDriverListView.ShowConfirmDeleteMessage(drivers);
            var driverIds = GetIds(driver => driver.DriverId, drivers);

            if (res)
            {
                ASyncInvoke(() => api.DeleteDrivers(driverIds), RebuildView);
            }
        }

        public override void Close()
        {
            allDriverListView.DeleteDriversAction -= DeleteDriversAction;
            allDriverListView.AddToFolderAction -= AddToFolderAction;
            base.Close();
        }

        protected override FolderId FolderId
        {
            get
            {
                // No folder backs this list, so its folder id is null.
                return null;
            }
        }
    }
}

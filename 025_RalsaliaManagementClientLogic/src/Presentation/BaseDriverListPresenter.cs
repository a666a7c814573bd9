/*
 * Adds driver actions (import, enable or disable, show properties) to the shared paged list
 * presenter. The constructor subscribes to the view's events, and Close removes those handlers
 * before the base close. Each server call runs through ASyncInvoke, and its callback updates the
 * view. Importing opens a dialog whose commit sends the typed path, the checkbox state and the
 * subclass's FolderId to the server.
 */
using System.Collections.Generic;
using Management.ClientCommon;
using Management.ClientCommon.Windows;
using System.ComponentModel;
using System.Windows.Forms;
using Ralsalia.Common.Filter;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.ClientLogic.Views;
using Ralsalia.Management.Common;
using Ralsalia.Common;


namespace Ralsalia.Management.ClientLogic.Presentation
{
    public abstract class BaseDriverListPresenter : SimpleListPresenter<DriverInfo>
    {
        private readonly IBaseDriverListView driversView;
        private readonly IManagementApi api;

        protected BaseDriverListPresenter(IBaseDriverListView view, IManagementApi api, IPagingModel<DriverInfo> pagingModel, Timer timer)
            : base(view, pagingModel, timer)
        {
            driversView = view;
            this.api = api;
            driversView.ImportAction += ImportDrivers;
            driversView.EnableAction += EnableDrivers;
            driversView.OnShowDriverProperties += ShowDriverProperties;
        }

        private void ShowDriverProperties(DriverInfo driverInfo)
        {
            ASyncInvoke(() => api.GetDriverInfo(driverInfo.DriverId), driversView.ShowDriverProperties);
        }

        private void EnableDrivers(IList<DriverInfo> selected, bool enable)
        {
            // If the user declines the confirmation, nothing is sent to the server.
            bool proceed = driversView.ShowConfirmActionMessage(selected, enable ? ManagementStrings.Enable() : ManagementStrings.Disable());
            if (!proceed)
            {
                return;
            }

            IList<DriverId> driverIds = GetIds(x => x.DriverId, selected);
            // On success, RebuildView reruns the last query so the list shows the new enabled
            // state.
            ASyncInvoke(() => api.SetDriverEnabled(driverIds, enable), RebuildView);
        }

        /// <summary>
        /// Each subclass supplies this value, and OnImportCommit passes it to api.ImportDrivers.
        /// </summary>
        protected abstract FolderId FolderId { get; }

        private void ImportDrivers()
        {
            ISimpleFieldWindow dir =
                driversView.CreateSimpleFieldWithCheckBoxWindow(
                    ManagementStrings.ImportDrivers(),
                    ManagementStrings.DriverStorePathDescription(),
                    ManagementStrings.UncPath(),
                    "",
                    "\\\\server\\share", 270, ManagementStrings.KeepFolderHeirarchy());
            dir.OnCommit += OnImportCommit;
            // Removing both handlers when the dialog closes keeps the dialog from referring to
            // this presenter afterwards.
            dir.Closing += OnClosing;
            Snapin.ShowDialog(dir);
        }

        private void OnImportCommit(object sender)
        {
            // This cast holds because OnImportCommit is only attached to the window built by
            // CreateSimpleFieldWithCheckBoxWindow.
            ISimpleFieldWithCheckBoxWindow window = (ISimpleFieldWithCheckBoxWindow)sender;
            string path = window.TextField;
            bool keepDirStructure = window.CheckBoxSelected;
            // Clears any earlier error before retrying. DefaultHandleError sets it again for a
            // ManagementServerFaultCode fault and rethrows any other exception.
            window.ErrorMessage = string.Empty;
            ASyncInvoke(() => api.ImportDrivers(path, FolderId, keepDirStructure), () =>
            {
                window.Close();
                RebuildAndGoToTask(ManagementStrings.ImportDrivers());
            }, e => DefaultHandleError(e, window));
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            ((ISimpleFieldWindow)sender).OnCommit -= OnImportCommit;
            ((ISimpleFieldWindow)sender).Closing -= OnClosing;
        }

        public override void Close()
        {
            // These handlers are removed first, then base.Close removes the list handlers and
            // closes the view.
            driversView.ImportAction -= ImportDrivers;
            driversView.EnableAction -= EnableDrivers;
            driversView.OnShowDriverProperties -= ShowDriverProperties;
            base.Close();
        }
    }
}

/*
 * Drives the folder root node in the management tree. It adds an "Add Folder..." action when the
 * user may manage folders, plus a refresh action. Refresh and a successful add both rebuild the
 * snap-in's folder tree from the server's full folder list. Adding opens a simple field window.
 * Its commit creates a top-level folder and reloads the list in one async call, then closes the
 * window and rebuilds the tree. Server faults are shown on the window so the user can retry, and
 * other exceptions are rethrown.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Views;
using Management.ClientCommon.Windows;
using Ralsalia.Common;
using Ralsalia.Common.Actions;
using Ralsalia.Common.Exceptions;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class FolderPresenter : AbstractPresenter, IFolderPresenter
    {
        private readonly IManagementTreeNode node;
        private readonly IManagementApi api;

        public FolderPresenter(IManagementTreeNode node, string serverIp, IManagementApi api, IManagementSnapin snapin) : base(serverIp, snapin)
        {
            this.node = node;
            this.api = api;

            // The add action is offered only to users with the ManageFolders permission; refresh is
            // always offered.
            if (UserActionPermissions.ActionPermission(serverIp, UserActions.ManageFolders))
            {
                node.AddAction(ManagementStrings.AddFolder() + "...", -1,AddFolder);
            }

            node.AddRefreshAction();
            node.RefreshNode += RefreshNode;

        }

        private void RefreshNode()
        {
            RebuildTree();
        }

        public void RebuildTree()
        {
            IList<FolderInfo> folders = null;
            ASyncInvoke(() =>
            {
                // The result is copied into a new List, giving RebuildFolderTree an IList.
                folders = GetFolders(api.ListAllFolders());
            }, () =>
            {
                Snapin.Loader.TreePresenter.RebuildFolderTree(folders, serverIP);
            });
        }

        private static IList<FolderInfo> GetFolders(IEnumerable<FolderInfo> folders)
        {
            return new List<FolderInfo>(folders);
        }

        public void AddFolder()
        {
            ISimpleFieldWindow simpleFieldWindow = ClientEnvironment.FormFactory.CreateSimpleFieldWindow(ManagementStrings.AddFolder(), ManagementStrings.AddFolder(), ManagementStrings.Name(), null, 100);
            // Both handlers are attached per window, and AddFolderWindowClosing removes them.
            simpleFieldWindow.OnCommit += OnAddFolderCommit;
            simpleFieldWindow.Closing += AddFolderWindowClosing;
            Snapin.ShowDialog(simpleFieldWindow);
        }

        /// <summary>
        /// Detaches the commit handler and itself, so each window's subscriptions end when it
        /// closes.
        /// </summary>
        private void AddFolderWindowClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            ((ISimpleFieldWindow)sender).OnCommit -= OnAddFolderCommit;
            ((ISimpleFieldWindow)sender).Closing -= AddFolderWindowClosing;
        }

        private void OnAddFolderCommit(object sender)
        {
            var simpleFieldWindow = (ISimpleFieldWindow) sender;
            string name = simpleFieldWindow.TextField;
            simpleFieldWindow.ErrorMessage = string.Empty;
            
            IList<FolderInfo> folders = null;
            
            ASyncInvoke(() =>
            {
                // The null parent creates the folder at the top level. The listing runs only if
                // AddFolder returns without throwing.
                api.AddFolder(name, null);
                folders = GetFolders(api.ListAllFolders());
            }, () =>
            {
                simpleFieldWindow.Close();
                Snapin.Loader.TreePresenter.RebuildFolderTree(folders, serverIP);
            },
            e =>
            {
                if (!(e is FaultException<ManagementServerFaultCode>))
                {
                    throw e;
                }

                var errString = GetErrString(e);
                // On a server fault the informational message is cleared and the error is shown.
                // The window stays open for another attempt.
                simpleFieldWindow.Message = string.Empty;
                simpleFieldWindow.ErrorMessage = errString ?? string.Empty;
            });
        }

        public override void Close()
        {
            // The node's refresh event was subscribed in the constructor and is detached here
            // before the base Close.
            node.RefreshNode -= RefreshNode;
            base.Close();
        }
    }
}

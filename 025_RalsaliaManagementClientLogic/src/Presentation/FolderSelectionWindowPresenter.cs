/*
 * Runs a folder-picking dialog. Show loads every folder through ASyncInvoke, builds a tree from
 * them, and then attaches the window's handlers and opens it as a dialog. Selection changes enable
 * OK only while a folder is ticked, and load, commit and close are passed on to subscribers as
 * Loading, Commiting and Closing. OnClose detaches the handlers that Show attached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Management.ClientCommon;
using Management.ClientCommon.Presenters;
using Management.ClientCommon.Windows;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;

namespace Ralsalia.Management.ClientLogic.Presentation
{
    public class FolderSelectionWindowPresenter : AbstractPresenter, IFolderSelectionWindowPresenter
    {
        private readonly IFolderSelectionWindow window;
        private readonly IManagementApi managementApi;

        public FolderSelectionWindowPresenter(string serverIp, IManagementSnapin snapin, IFolderSelectionWindow window)
            : base(serverIp, snapin)
        {
            this.window = window;
            this.managementApi = snapin.ManagementApi(base.serverIP);
        }

        public void Show()
        {
            IList<FolderInfo> folders = new List<FolderInfo>();
            // folders starts as an empty list and is replaced by the API result before the second
            // action builds the tree.
            ASyncInvoke(() => folders = managementApi.ListAllFolders(),
                () => 
                {
            // The empty id list means no folder starts out selected.
            var folderTreeItems = FoldersTreeArranger.CreateTreeStructure(folders, new List<FolderId>());
                    window.FoldersTree = folderTreeItems;
                    window.SelectionChanged += SelectionChanged;
                    window.OnLoad += OnLoad;
                    window.OnCommit += OnCommit;
                    window.Closing += OnClose;

                    Snapin.ShowDialog(window);
                });
        }

        private void OnLoad()
        {
            // OK is set from the initial tree before Loading subscribers run.
            SelectionChanged();
            if (Loading != null)
            {
                Loading(this);
            }
        }

        private void OnCommit()
        {
            if (Commiting != null)
            {
                Commiting(this);
            }
        }

        public event Action<IFolderSelectionWindowPresenter> Closing;
        public event Action<IFolderSelectionWindowPresenter> Commiting;
        public event Action<IFolderSelectionWindowPresenter> Loading;

        public string WindowTitle
        {
            set { window.WindowTitle = value; }
        }

        public string WindowDescription
        {
            set { window.WindowDescription = value; }
        }

        private void SelectionChanged()
        {
            // The selected ids are recomputed from the tree on every change.
            window.OkEnabled = SelectedFolderIds.Count > 0;
        }

        public string ErrorMessage
        {
            set { window.ErrorMessage = value; }
        }

        public override void Close()
        {
            // Only the window is closed here; detaching the handlers and raising Closing happen in
            // OnClose when the window fires its Closing event.
            window.Close();
        }

        private void OnClose(object sender, CancelEventArgs e)
        {
            window.SelectionChanged -= this.SelectionChanged;
            window.OnCommit -= this.OnCommit;
            window.Closing -= this.OnClose;
            window.OnLoad -= this.OnLoad;

            if (Closing != null)
            {
                Closing(this);
            }
        }

        public IList<FolderId> SelectedFolderIds
        {
            get { return FoldersTreeArranger.GetSelectedFolderIds(window.FoldersTree); }
        }
    }
}

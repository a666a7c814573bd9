/*
 * A Windows Forms window lists deleted files and folders from a chosen archive, filters them by
 * text and asks an IRecycleBinLogic to restore the selected entry. SetArchives fills the archive
 * combo and selects its first entry, which raises SelectedIndexChanged; that handler disables the
 * list and calls logic.GetDeletedFiles, and the list comes back only through Initialize or
 * FailInitialize. Restores start from a double-click or the context menu, and DownloadCompleted
 * marks the restored paths so that rebuilds hide them. The files, dirs, restoredPaths and
 * lastRestoredPath fields are shared by these steps, and Initialize must run before
 * DownloadCompleted because it creates restoredPaths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Notification
{
    public class RecycleBinGui : Form, IRecycleBinGui, IParentForm
    {
        /// <summary>
        /// SetArchives, Initialize, ShowGui and FailInitialize take this lock, so their control
        /// updates do not interleave with each other.
        /// </summary>
        private readonly object guiLock = new object();
        /// <summary>
        /// The full, unfiltered paths of the loaded archive; every filter change rebuilds the list
        /// from these and dirs.
        /// </summary>
        private IEnumerable<string> files;
        private IEnumerable<string> dirs;
        private readonly IRecycleBinLogic logic;
        /// <summary>
        /// Paths hidden from the list because they were restored; compared ignoring case, and
        /// replaced with an empty set by each Initialize.
        /// </summary>
        private HashSet<string> restoredPaths;
        /// <summary>
        /// Set by RestoreFile and read by DownloadCompletedDirectory to recover the restored
        /// folder's own name.
        /// </summary>
        private string lastRestoredPath;
        private ContextMenu contextMenu;
        /// <summary>
        /// Flips on every column click and decides the sort direction of the next comparer.
        /// </summary>
        private bool nextReverseSort;

        public RecycleBinGui(IRecycleBinLogic logic)
        {
            this.logic = logic;
            InitializeComponent();
            InitializeContextMenu();
            Icon = NotificationResources.GetIcon("RecycleIcon");
            clearFilterButton.Image = NotificationResources.GetBitmap("ClearFilterButtonEnabledImage");
            listView.Enabled = false;
            // The image order matters: index 0 is the file icon and index 1 the folder icon, which
            // MakeListViewItem sets and IsFile reads back.
            listView.SmallImageList = new ImageList();
            listView.SmallImageList.Images.Add(NotificationResources.GetIcon("FileIcon"));
            listView.SmallImageList.Images.Add(NotificationResources.GetIcon("FolderIcon"));
            // The list stays disabled with a marquee until archives and then deleted files arrive.
            SetMarqueeProgress(NotifyResources.DownloadingArchivesMessages);
        }

        public void SetArchives(IEnumerable<ArchiveItem> archives)
        {
            lock (guiLock)
            {
                HideProgress();
                // PopulateCombo leaves the combo disabled, so the user cannot switch archives
                // while one is loading.
                PopulateCombo(archives);
                if (archiveCombo.Items.Count == 0)
                {
                    ShowNoArchives();
                }
                else
                {
                    // Moving SelectedIndex from -1 to 0 raises SelectedIndexChanged, which starts
                    // loading deleted files for that archive.
                    SelectLastArchive();
                }
            }
        }

        private void HideProgress()
        {
            progressBar.Visible = false;
        }

        private void PopulateCombo(IEnumerable<ArchiveItem> archives)
        {
            archiveCombo.BeginUpdate();
            archiveCombo.Items.Clear();
            archiveCombo.ComboBox.DisplayMember = NotifyResources.CreationTime;
            PopulateArchivesCombo(archives);
            archiveCombo.EndUpdate();
            // EnableArchiveComboIfNeeded turns it back on after loading, and only when there is
            // more than one archive to pick from.
            archiveCombo.Enabled = false;
        }

        private void ShowNoArchives()
        {
            SetStatus(NotifyResources.NoArchivesAvailableMessage, NotifyResources.WarningImage);
        }

        private void SelectLastArchive()
        {
            archiveCombo.SelectedIndex = 0;
        }

        public void Initialize(IEnumerable<string> recycleFiles, IEnumerable<string> recycleDirs)
        {
            lock (guiLock)
            {
                HideProgress();
                files = recycleFiles;
                dirs = recycleDirs;
                // A new set per load, so restore marks from a previous archive do not hide paths
                // in this one.
                restoredPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                quickSearchTextBox.Enabled = true;
                // Rebuilds the list with whatever filter text is already typed.
                QuickSearch_TextChanged();
                progressBar.Visible = false;
                EnableArchiveComboIfNeeded();
                listView.Enabled = true;
            }
        }

        private void EnableArchiveComboIfNeeded()
        {
            if (archiveCombo.Items.Count > 1)
            {
                archiveCombo.Enabled = true;
            }
        }

        public void ShowGui()
        {
            lock (guiLock)
            {
                listView.Items.Clear();
                SetStatus("");
                Show();
                GuiUtils.BringToTop(this);
            }
        }

        public void FailInitialize(string message)
        {
            lock (guiLock)
            {
                HideProgress();
                SetStatus(message, NotificationResources.GetBitmap("WarningImage"));
                EnableArchiveComboIfNeeded();
                progressBar.Visible = false;
                // Empty collections make any later rebuild, such as the one caused by clearing the
                // search text, show zero entries instead of the previous archive's paths.
                files = new HashSet<string>();
                dirs = new HashSet<string>();
                DisableListView();
            }
        }

        private void DisableListView()
        {
            // Setting Text raises TextChanged, so this also rebuilds the list from files and dirs.
            quickSearchTextBox.Text = "";
            quickSearchTextBox.Enabled = false;
            clearFilterButton.Enabled = false;
            listView.Items.Clear();
            listView.Enabled = false;
        }

        private void SetMarqueeProgress(string status)
        {
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 100;
            progressBar.Visible = true;
            SetStatus(status);
        }

        public void UpdateProgress(ulong current, ulong total)
        {
        }

        public void SetViewArchivedFilesLook(bool enabled)
        {
            if (enabled)
            {
                Text = string.Format(NotifyResources.RecycleBinViewArchivedFilesTitleFormat,
                                     Brand.GetBrandedProductName());
                // Brand picks between two icon variants; the title names the branded product in
                // both modes.
                Icon = Brand.IsTrustpoint()
                            ? NotifyResources.TrustPointRestoreIcon
                            : NotifyResources.RestoreIcon;
            }
            else
            {
                Text = string.Format(NotifyResources.RecycleBinTitleFormat,
                                     Brand.GetBrandedProductName());
                Icon = Brand.IsTrustpoint()
                            ? NotifyResources.TrustPointConnectedIcon
                            : NotifyResources.RecycleIcon;
            }
        }

        private void InitializeContextMenu()
        {
            contextMenu = new ContextMenu();
            var restoreMenuItem = new MenuItem
                                      {
                                          Text = NotifyResources.Restore
                                      };
            // The Restore item reuses the double-click handler, so both routes go through
            // RestoreFile.
            restoreMenuItem.Click += ListView_DoubleClick;
            contextMenu.MenuItems.Add(restoreMenuItem);
        }

        /// <summary>
        /// The first column shows PathUtils.FileName of the path and the second the full path; Tag
        /// and Name keep the full path, which RestoreFile reads back from Tag.
        /// </summary>
        private static ListViewItem MakeListViewItem(string path, bool isFile) =>
            new ListViewItem(PathUtils.FileName(path))
                {
                    SubItems =
                        {
                            path
                        },
                    Tag = path,
                    Name = path,
                    ImageIndex = isFile ? 0 : 1
                };

        private void RecycleBinGui_FormClosing(object sender, FormClosingEventArgs e)
        {
            // logic.Close runs for every close reason; only a user close is cancelled and turned
            // into hiding, so the same form can be shown again, while other reasons let it close.
            logic.Close();
            if (e.CloseReason == CloseReason.UserClosing)
            {
                Visible = false;
                CleanForm();
                e.Cancel = true;
            }
        }

        private void CleanForm()
        {
            progressBar.Visible = false;
            DisableListView();
        }

        private void archiveCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // disable the combo and list so the user will wait till the selected archive will load
            archiveCombo.Enabled = false;
            DisableListView();
            SetMarqueeProgress(NotifyResources.RecycleBinInitializingMessage);
            // SelectedArchiveItem maps the combo index to its ArchiveItem through the list stored
            // in the combo's Tag.
            var selectedImageVersion = SelectedArchiveItem().imageVersion;
            logic.GetDeletedFiles(selectedImageVersion);
        }

        private void RestoreFile()
        {
            // MultiSelect is off, so this only returns early when nothing is selected.
            if (listView.SelectedItems.Count != 1)
            {
                return;
            }

            var item = listView.SelectedItems[0];
            var path = (string) item.Tag;
            // Kept because a folder's completion reports only a parent path, and
            // DownloadCompletedDirectory needs this name to rebuild the folder path.
            lastRestoredPath = path;
            logic.RestoreDeletedFile(path, IsFile(item), SelectedArchiveItem());
        }

        private bool IsFile(ListViewItem item)
        {
            // Index 0 is the file icon set by MakeListViewItem; any other index counts as a
            // folder.
            return item.ImageIndex == 0;
        }

        private void PopulateArchivesCombo(IEnumerable<ArchiveItem> archives)
        {
            var archivesItemsList = new List<ArchiveItem>();
            foreach (var archiveItem in archives)
            {
                archiveCombo.Items.Add(GetCreationTimeString(archiveItem));
                archivesItemsList.Add(archiveItem);
            }
            // This list runs parallel to the combo items in the same order, so combo index i maps
            // to list element i.
            archiveCombo.Tag = archivesItemsList;
        }

        private string GetCreationTimeString(ArchiveItem archiveItem)
        {
            var creationTime = archiveItem.creationTime;
            // Creation time is stored as DateTime and shown in local time using the current
            // culture's format.
            return creationTime.ToLocalTime().ToString(CultureInfo.CurrentCulture);
        }

        public ArchiveItem SelectedArchiveItem()
        {
            var archivesItemsList = (List<ArchiveItem>) archiveCombo.Tag;
            // Needs a selection: with SelectedIndex -1 the List indexer throws
            // ArgumentOutOfRangeException.
            return archivesItemsList[archiveCombo.SelectedIndex];
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            logic.Close();
            // Hides without CleanForm, unlike a user close through FormClosing, so the list and
            // filter stay as they were.
            Visible = false;
        }

        private void ListView_DoubleClick(object sender, EventArgs e)
        {
            RestoreFile();
        }

        private void ListView_ItemChange(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            UpdateRestoreControls();
        }

        private void UpdateRestoreControls()
        {
            // The Restore menu is attached only while exactly one item is selected.
            listView.ContextMenu = listView.SelectedItems.Count == 1 ? contextMenu : null;
        }

        private void QuickSearch_TextChanged(object sender, EventArgs e)
        {
            QuickSearch_TextChanged();
        }

        private void QuickSearch_TextChanged()
        {
            // Both the filter and each path are lowercased with the invariant culture, making the
            // match case-insensitive; an empty filter matches every path because Contains("") is
            // true.
            var lower = quickSearchTextBox.Text.ToLowerInvariant();
            BuildPathList(lower);
            UpdateRestoreControls();
            clearFilterButton.Enabled = lower != "";
        }

        private void BuildPathList(string lowerSubString)
        {
            var shownFilesCount = 0;

            // The sorter is detached while items are added so the list is not re-sorted on every
            // Add; assigning it back afterwards sorts the finished list once.
            var prevListViewItemSorter = listView.ListViewItemSorter;
            listView.ListViewItemSorter = null;
            listView.Sorting = SortOrder.None;

            listView.BeginUpdate();
            listView.Items.Clear();
            // Folders are added before files; with 2 matching folders and 3 matching files the
            // status reports 5.
            shownFilesCount += AddPaths(lowerSubString, dirs, false);
            shownFilesCount += AddPaths(lowerSubString, files, true);
            listView.EndUpdate();

            listView.ListViewItemSorter = prevListViewItemSorter;

            SetStatus(string.Format(NotifyResources.RecycleBinFileCountMessage, shownFilesCount));
        }

        private int AddPaths(string lowerSubString, IEnumerable<string> paths, bool isFile)
        {
            var shownFilesCount = 0;
            foreach (var path in paths)
            {
                // Restored paths are skipped before the filter check, so they stay hidden whatever
                // the search text.
                if (restoredPaths.Contains(path))
                {
                    continue;
                }

                if (path.ToLowerInvariant().Contains(lowerSubString))
                {
                    listView.Items.Add(MakeListViewItem(path, isFile));
                    shownFilesCount++;
                }
            }
            return shownFilesCount;
        }

        private void ClearFilterButton_Click(object sender, EventArgs e)
        {
            // Clearing the text raises TextChanged, which rebuilds the full list.
            quickSearchTextBox.Text = "";
            clearFilterButton.Enabled = false;
        }

        #region IRecycleBinGui Members

        public void Enable()
        {
            Enabled = true;
        }

        public void Disable()
        {
            Enabled = false;
        }

        public void DownloadCompleted(string path, bool isFile)
        {
            // A restored file hides just its own path; a folder is resolved in
            // DownloadCompletedDirectory.
            if (isFile)
            {
                restoredPaths.Add(path);
            }
            if (!isFile)
            {
                DownloadCompletedDirectory(path);
            }
            // Rebuilds with the current filter so the restored entries disappear at once.
            QuickSearch_TextChanged();
        }

        // The folder we restore doesn't appear as a file name, so scan for any files in there and narrow down the result set. 
        private void DownloadCompletedDirectory(string parentPath)
        {
            // The folder name is taken from lastRestoredPath and joined to parentPath with
            // PathUtils.FullPath, giving the folder path to hide.
            var folderName = PathUtils.FileName(lastRestoredPath);
            var restoredDir = PathUtils.FullPath(parentPath, folderName);
            restoredPaths.Add(restoredDir);
            // Every file and folder that PathUtils.IsChild reports under that folder is hidden
            // too, so its contents do not remain listed.
            foreach (var path in files)
            {
                if (PathUtils.IsChild(path, restoredDir))
                {
                    restoredPaths.Add(path);
                }
            }
            foreach (var path in dirs)
            {
                if (PathUtils.IsChild(path, restoredDir))
                {
                    restoredPaths.Add(path);
                }
            }
        }

        #endregion

        private void SetStatus(string message, Image icon = null)
        {
            statusLabel.Text = message;
            // A null icon clears any earlier warning image.
            statusLabel.Image = icon;
        }

        private void ColumnClick(object o, ColumnClickEventArgs e)
        {
            // Trace: first click, flag false, shows the Descending icon, flag becomes true and the
            // comparer reverses, so the list sorts descending; the second click shows Ascending
            // and sorts ascending.
            listView.SetSortIcon(e.Column,
                                 nextReverseSort ? SortOrder.Ascending : SortOrder.Descending);
            nextReverseSort = !nextReverseSort;
            // Assigning the comparer makes the ListView sort at once.
            listView.ListViewItemSorter = new ListViewItemComparer(e.Column, nextReverseSort);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sorts list items by the text of one column, using ordinal comparison that ignores case.
        /// </summary>
        private class ListViewItemComparer : IComparer
        {
            private readonly int col;
            private readonly bool reverse;

            public ListViewItemComparer(int column, bool reverse)
            {
                col = column;
                this.reverse = reverse;
            }

            public int Compare(object x, object y)
            {
                var returnVal = string.Compare(((ListViewItem)x).SubItems[col].Text,
                                               ((ListViewItem)y).SubItems[col].Text,
                                               StringComparison.OrdinalIgnoreCase);
                // Negating flips the order; for example "a" against "b" gives a negative value,
                // and reversed it becomes positive.
                if (reverse)
                {
                    returnVal = -returnVal;
                }
                return returnVal;
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// This method is required for Windows Forms designer support.
        /// Do not change the method contents inside the source code editor. The Forms designer might
        /// not be able to load this method if it was changed manually.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(RecycleBinGui));
            toolTip = new ToolTip(components);
            statusStrip = new StatusStrip();
            statusLabel = new ToolStripStatusLabel();
            progressBar = new ToolStripProgressBar();
            buttonsPanel = new Panel();
            buttonSpacePanel = new Panel();
            cancelButton = new Button();
            archiveLabel = new ToolStripLabel();
            archiveCombo = new ToolStripComboBox();
            clearFilterButton = new ToolStripButton();
            quickSearchSpacePanel = new Panel();
            verticalSpacePanel = new Panel();
            listView = new ListView();
            fileNameColumn = new ColumnHeader();
            originalPathColumn = new ColumnHeader();
            quickSearchTextBox = new ToolStripTextBox();
            toolbar = new ToolStrip();
            statusStrip.SuspendLayout();
            buttonsPanel.SuspendLayout();
            toolbar.SuspendLayout();
            SuspendLayout();
            // 
            // statusStrip
            // 
            statusStrip.Items.AddRange(new ToolStripItem[] {
            statusLabel,
            progressBar});
            statusStrip.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
            resources.ApplyResources(statusStrip, "statusStrip");
            statusStrip.Name = "statusStrip";
            // 
            // statusLabel
            // 
            statusLabel.Name = "statusLabel";
            resources.ApplyResources(statusLabel, "statusLabel");
            // 
            // progressBar
            // 
            progressBar.Alignment = ToolStripItemAlignment.Right;
            progressBar.Name = "progressBar";
            progressBar.Padding = new Padding(0, 0, 20, 0);
            resources.ApplyResources(progressBar, "progressBar");
            // 
            // buttonsPanel
            // 
            buttonsPanel.Controls.Add(buttonSpacePanel);
            buttonsPanel.Controls.Add(cancelButton);
            resources.ApplyResources(buttonsPanel, "buttonsPanel");
            buttonsPanel.Name = "buttonsPanel";
            // 
            // buttonSpacePanel
            // 
            resources.ApplyResources(buttonSpacePanel, "buttonSpacePanel");
            buttonSpacePanel.Name = "buttonSpacePanel";
            // 
            // cancelButton
            // 
            resources.ApplyResources(cancelButton, "cancelButton");
            cancelButton.Name = "cancelButton";
            cancelButton.UseVisualStyleBackColor = true;
            cancelButton.Click += CancelButton_Click;
            // 
            // archiveLabel
            // 
            archiveLabel.Name = "archiveLabel";
            resources.ApplyResources(archiveLabel, "archiveLabel");
            // 
            // archiveCombo
            // 
            archiveCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            archiveCombo.Name = "archiveCombo";
            resources.ApplyResources(archiveCombo, "archiveCombo");
            archiveCombo.SelectedIndexChanged += archiveCombo_SelectedIndexChanged;
            // 
            // clearFilterButton
            // 
            clearFilterButton.Alignment = ToolStripItemAlignment.Right;
            resources.ApplyResources(clearFilterButton, "clearFilterButton");
            clearFilterButton.Name = "clearFilterButton";
            clearFilterButton.Click += ClearFilterButton_Click;
            // 
            // quickSearchSpacePanel
            // 
            resources.ApplyResources(quickSearchSpacePanel, "quickSearchSpacePanel");
            quickSearchSpacePanel.Name = "quickSearchSpacePanel";
            // 
            // verticalSpacePanel
            // 
            resources.ApplyResources(verticalSpacePanel, "verticalSpacePanel");
            verticalSpacePanel.Name = "verticalSpacePanel";
            // 
            // listView
            // 
            listView.Columns.AddRange(new ColumnHeader[] {
            fileNameColumn,
            originalPathColumn});
            resources.ApplyResources(listView, "listView");
            listView.FullRowSelect = true;
            listView.MultiSelect = false;
            listView.Name = "listView";
            listView.UseCompatibleStateImageBehavior = false;
            listView.View = View.Details;
            listView.DoubleClick += ListView_DoubleClick;
            listView.ColumnClick += ColumnClick;
            listView.ItemSelectionChanged += ListView_ItemChange;
            // 
            // fileNameColumn
            // 
            resources.ApplyResources(fileNameColumn, "fileNameColumn");
            // 
            // originalPathColumn
            // 
            resources.ApplyResources(originalPathColumn, "originalPathColumn");
            // 
            // quickSearchTextBox
            // 
            quickSearchTextBox.Alignment = ToolStripItemAlignment.Right;
            resources.ApplyResources(quickSearchTextBox, "quickSearchTextBox");
            quickSearchTextBox.Name = "quickSearchTextBox";
            quickSearchTextBox.Padding = new Padding(0, 0, 5, 0);
            quickSearchTextBox.TextChanged += QuickSearch_TextChanged;
            // 
            // toolbar
            // 
            toolbar.GripStyle = ToolStripGripStyle.Hidden;
            toolbar.Items.AddRange(new ToolStripItem[] {
            archiveLabel,
            archiveCombo,
            clearFilterButton,
            quickSearchTextBox});
            resources.ApplyResources(toolbar, "toolbar");
            toolbar.Name = "toolbar";
            toolbar.RenderMode = ToolStripRenderMode.System;
            // 
            // RecycleBinGui
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(listView);
            Controls.Add(statusStrip);
            Controls.Add(toolbar);
            Name = "RecycleBinGui";
            Text = string.Format(NotifyResources.RecycleBinTitleFormat, Brand.GetBrandedProductName());
            FormClosing += RecycleBinGui_FormClosing;
            statusStrip.ResumeLayout(false);
            statusStrip.PerformLayout();
            buttonsPanel.ResumeLayout(false);
            toolbar.ResumeLayout(false);
            toolbar.PerformLayout();
            ResumeLayout(false);
            PerformLayout();

        }

        #endregion

        private IContainer components;
        private ToolTip toolTip;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel;
        private Panel buttonsPanel;
        private Button cancelButton;
        private Panel verticalSpacePanel;
        private ToolStripLabel archiveLabel;
        /// <summary>
        /// Its Tag holds the List&lt;ArchiveItem&gt; built by PopulateArchivesCombo, in the same
        /// order as its items.
        /// </summary>
        private ToolStripComboBox archiveCombo;
        private ToolStripButton clearFilterButton;
        private ListView listView;
        private Panel buttonSpacePanel;
        private Panel quickSearchSpacePanel;
        private ToolStripProgressBar progressBar;
        private ColumnHeader fileNameColumn;
        private ColumnHeader originalPathColumn;
        private ToolStripTextBox quickSearchTextBox;
        private ToolStrip toolbar;
    }
}

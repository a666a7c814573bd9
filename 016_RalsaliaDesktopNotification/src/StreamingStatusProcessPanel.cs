/*
 * Shows the streaming activity of one requesting process: an icon, a title row with the process
 * description and a free button, and a top-down list of file panels keyed by path. The constructor
 * builds the controls and fills in the requestor from the first item. Each later Update compares
 * the new item set with the previous snapshot: it updates changed files, adds new ones, removes
 * vanished ones, and enables the free menu entry when any item is blocked. Freeing can start from
 * the context menu, which runs the cancel on a background thread under a lock, or from a left
 * click on the free button, which runs it directly. Clicks anywhere on the panel are passed to the
 * parent form with this panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Notification
{
    public class StreamingStatusProcessPanel : TableLayoutPanel
    {
        private ILogger logger = LogFactory.GetLogger(typeof(StreamingStatusProcessPanel));

        private TableLayoutPanel titlePanel = new TableLayoutPanel();
        private FlowLayoutPanel fileFlowPanel = new FlowLayoutPanel();
        private Label processDescLabel = new Label();
        private PictureBox iconBox = new PictureBox();
        private PictureBox freeBox = new PictureBox();

        /// <summary>
        /// The requestor's process id, used in the panel's Name and passed to every cancel request.
        /// </summary>
        private UInt32 pid;
        private ContextMenu contextMenu;
        private string processDescription;
        private string requestorPath;
        private StreamingStatusForm parentStreamingStatusForm;

        /// <summary>
        /// Both dictionaries are keyed by file path and end each Update with the same keys.
        /// previousItems is the last snapshot and tells new, changed and vanished files apart;
        /// filePanels holds the panel shown for each path.
        /// </summary>
        private Dictionary<string, DesktopStreamingItem> previousItems = new Dictionary<string, DesktopStreamingItem>();
        private Dictionary<string, StreamingStatusFilePanel> filePanels = new Dictionary<string, StreamingStatusFilePanel>();

        private ToolTip toolTip = new ToolTip();
        private ToolTip processToolTip = new ToolTip();
        private MenuItem freeAppMenuItem;

        /// <summary>
        /// Makes cancel requests from the menu's background threads run one at a time.
        /// </summary>
        private object cancelPendingIoLock = new object();

        /// <summary>
        /// The order matters: CreateContextMenu must precede SetupPanel, which attaches the menu,
        /// and UpdateRequestor, which sets the menu item's caption. SetupIconBox must precede
        /// SetupTitlePanel, which takes its height from the icon box. All setup runs between
        /// SuspendComponents and ResumeComponents so the panel is laid out once.
        /// </summary>
        public StreamingStatusProcessPanel(DesktopStreamingItem item, StreamingStatusForm streamingStatusForm)
        {
            SuspendComponents();
            this.parentStreamingStatusForm = streamingStatusForm;
            this.Click += this.OnClick;
            this.contextMenu = this.CreateContextMenu();
            this.SetupFileFlowPanel();
            this.SetupProcessDescLabel();
            this.SetupProcessNameToolTip();
            this.SetupIconBox();
            this.SetupFreeBox();
            this.SetupTitlePanel();
            this.SetupPanel();
            this.SetupToolTip();
            UpdateRequestor(item);
            ResumeComponents();
        }

        private void OnClick(object sender, EventArgs eventArgs)
        {
            this.parentStreamingStatusForm.OnStreamingStatusFormClick(this);
        }

        public String RequestorPath
        {
            get
            {
                return this.requestorPath;
            }
        }

        /// <summary>
        /// Must be paired with ResumeComponents. It holds back layout of this panel and both inner
        /// panels so that a batch of changes is laid out only once.
        /// </summary>
        private void SuspendComponents()
        {
            this.SuspendLayout();
            this.titlePanel.SuspendLayout();
            this.fileFlowPanel.SuspendLayout();
        }

        /// <summary>
        /// The inner panels resume and lay out first, so the outer panel measures their final
        /// sizes.
        /// </summary>
        private void ResumeComponents()
        {
            this.titlePanel.ResumeLayout(false);
            this.titlePanel.PerformLayout();
            this.fileFlowPanel.ResumeLayout(false);
            this.fileFlowPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void SetupTitlePanel()
        {
            this.titlePanel.ColumnCount = 2;
            this.titlePanel.Controls.Add(this.processDescLabel, 0, 0);
            this.titlePanel.Controls.Add(this.freeBox, 1, 0);
            this.titlePanel.RowCount = 1;
            this.titlePanel.Dock = DockStyle.Fill;
            this.titlePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 90F));
            this.titlePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10F));
            this.titlePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // The height is taken from the icon box, which is 32 pixels after SetupIconBox has
            // run.
            this.titlePanel.Size = new Size(349, this.iconBox.Size.Height);
            this.titlePanel.Margin = new Padding(0, 10, 0, 0);
            this.titlePanel.Padding = new Padding(0, 0, 0, 0);
            this.titlePanel.Click += this.OnClick;
        }

        private void SetupToolTip()
        {
            this.toolTip.AutoPopDelay = 5000;
            this.toolTip.InitialDelay = 1000;
            this.toolTip.ReshowDelay = 500;
            this.toolTip.ShowAlways = true;
        }

        private void SetupProcessNameToolTip()
        {
            this.processToolTip.ReshowDelay = 500;
            this.processToolTip.ShowAlways = true;
            // Re-arms the description tooltip on every entry, in the same way as the path tooltip
            // in the file panel.
            this.processDescLabel.MouseEnter += (param0, param1) => { this.processToolTip.Active = false; this.processToolTip.Active = true; };
        }

        /// <summary>
        /// Called first from CreateContextMenu, before any description is set, when string.Format
        /// writes the null description as empty; called again from UpdateRequestor once the
        /// description is known.
        /// </summary>
        private string FreeApplicationCaption()
        {
            return string.Format("{0} {1}", NotifyResources.FreeApplication, this.processDescription);
        }

        private void SetupFreeBox()
        {
            ((System.ComponentModel.ISupportInitialize)this.freeBox).BeginInit();
            this.freeBox.Image = NotificationResources.GetIcon("FreeAppIcon").ToBitmap();
            this.freeBox.Name = "freeAppButton";
            this.freeBox.Size = new Size(24, 24);
            this.freeBox.SizeMode = PictureBoxSizeMode.CenterImage;
            this.freeBox.TabStop = false;
            // Method-group conversion to MouseEventHandler binds the MouseEventArgs overload of
            // OnFreeApplication.
            this.freeBox.MouseUp += this.OnFreeApplication;
            this.freeBox.Dock = DockStyle.Fill;
            this.freeBox.Margin = new Padding(0, 0, 0, 0);
            ((System.ComponentModel.ISupportInitialize)this.freeBox).EndInit();
        }

        private void SetupIconBox()
        {
            ((System.ComponentModel.ISupportInitialize)this.iconBox).BeginInit();
            this.iconBox.Name = "iconBox";
            this.iconBox.Size = new Size(32, 32);
            this.iconBox.SizeMode = PictureBoxSizeMode.StretchImage;
            this.iconBox.TabIndex = 0;
            this.iconBox.TabStop = false;
            this.iconBox.Dock = DockStyle.Fill;
            this.iconBox.Margin = new Padding(10, 10, 10, 10);
            ((System.ComponentModel.ISupportInitialize)this.iconBox).EndInit();
            this.iconBox.Click += this.OnClick;
        }

        private void SetupPanel()
        {
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.BorderStyle = BorderStyle.None;
            this.Margin = new Padding(4, 4, 0, 4);
            this.Name = "processPanel";
            this.TabIndex = 3;
            this.ColumnCount = 2;
            this.ColumnStyles.Add(new ColumnStyle());
            this.ColumnStyles.Add(new ColumnStyle());
            // The icon sits in column 0 of row 0, while the title panel and the file list share
            // column 1 in rows 0 and 1, so the file panels line up under the description.
            this.Controls.Add(this.titlePanel, 1, 0);
            this.Controls.Add(this.iconBox, 0, 0);
            this.Controls.Add(this.fileFlowPanel, 1, 1);
            this.RowCount = 2;
            this.RowStyles.Add(new RowStyle());
            this.RowStyles.Add(new RowStyle());
            this.ContextMenu = contextMenu;
        }

        private void SetupProcessDescLabel()
        {
            this.processDescLabel.Name = "processDescLabel";
            this.processDescLabel.TabIndex = 1;
            this.processDescLabel.Font = new Font(this.processDescLabel.Font.Name, this.processDescLabel.Font.Size + 1.0f, FontStyle.Bold, this.processDescLabel.Font.Unit);
            this.processDescLabel.Dock = DockStyle.None;
            this.processDescLabel.TextAlign = ContentAlignment.MiddleLeft;
            this.processDescLabel.Margin = new Padding(0, 0, 0, 0);
            // The label has a fixed size with an ellipsis, so a long description is cut off on
            // screen and shown in full by processToolTip. Its width is set by ResizeWidth.
            this.processDescLabel.AutoEllipsis = true;
            this.processDescLabel.AutoSize = false;
            this.processDescLabel.Click += this.OnClick;
        }

        private void SetupFileFlowPanel()
        {
            this.fileFlowPanel.AutoSize = true;
            this.fileFlowPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.fileFlowPanel.FlowDirection = FlowDirection.TopDown;
            this.fileFlowPanel.Name = "fileFlowPanel";
            this.fileFlowPanel.TabIndex = 8;
            this.fileFlowPanel.WrapContents = false;
            this.fileFlowPanel.Margin = new Padding(0, 0, 0, 0);
            this.fileFlowPanel.Padding = new Padding(0, 0, 0, 0);
            this.fileFlowPanel.Click += this.OnClick;
        }

        /// <summary>
        /// Returns the first element without enumerating further, or the type's default value when
        /// items is empty.
        /// </summary>
        private DesktopStreamingItem FirstItem(IEnumerable<DesktopStreamingItem> items)
        {
            foreach (DesktopStreamingItem item in items)
            {
                return item;
            }
            return default(DesktopStreamingItem);
        }

        /// <summary>
        /// Refreshes everything tied to the requestor: pid, Name (pid 1234 gives
        /// StreamingStatusProcessPanel1234), path, friendly description, icon, and the free caption
        /// on both the menu item and the freeBox tooltip. freeAppMenuItem must already exist.
        /// </summary>
        private void UpdateRequestor(DesktopStreamingItem item)
        {
            this.pid = item.requestorPid;
            this.Name = "StreamingStatusProcessPanel" + this.pid;
            this.requestorPath = item.requestorPath;
            this.processDescription = ExecutableInfo.GetFriendlyNameForExecutable(this.requestorPath);
            this.processDescLabel.Text = processDescription;
            this.processToolTip.SetToolTip(this.processDescLabel, processDescription);
            this.iconBox.Image = ExecutableInfo.GetExecutableIcon(this.requestorPath).ToBitmap();
            this.freeAppMenuItem.Text = FreeApplicationCaption();
            this.toolTip.SetToolTip(this.freeBox, FreeApplicationCaption());
        }

        /// <summary>
        /// The requestor comes from the first item and is refreshed only when its path changes. For
        /// a previous set {a, b} and a current set {b, c}, b is updated, c gets a new panel and a's
        /// panel is removed and disposed.
        /// </summary>
        public void Update(IEnumerable<DesktopStreamingItem> items)
        {
            SuspendComponents();
            DesktopStreamingItem item = this.FirstItem(items);
            if (item.requestorPath != this.requestorPath)
            {
                UpdateRequestor(item);
            }
            // Only the menu item reflects this flag; freeBox is not changed here.
            bool freeEnabled = false;
            var currentItems = this.BuildItemsDictionary(items);

            foreach (string path in currentItems.Keys)
            {
                if (currentItems[path].isBlocked)
                {
                    freeEnabled = true;
                }
                if (this.previousItems.ContainsKey(path))
                {
                    UpdateStreamingStatusFilePanel(path, currentItems[path]);
                }
                else
                {
                    AddStreamingStatusFilePanel(path, currentItems[path]);
                }
            }
            this.freeAppMenuItem.Enabled = freeEnabled;
            // Must run before previousItems is replaced, since it finds vanished paths by
            // comparing the old keys with the new ones.
            RemoveUnnecessaryStreamingStatusFilePanels(currentItems);
            this.previousItems = currentItems;
            ResumeComponents();
        }

        private void RemoveUnnecessaryStreamingStatusFilePanels(Dictionary<string, DesktopStreamingItem> currentItems)
        {
            HashSet<string> currentPaths = new HashSet<string>(currentItems.Keys);
            HashSet<string> removedPaths = new HashSet<string>(this.previousItems.Keys);
            // What remains is the previous paths minus the current ones.
            removedPaths.ExceptWith(currentPaths);
            foreach (string path in removedPaths)
            {
                // The panel is taken out of the layout and disposed.
                this.fileFlowPanel.Controls.Remove(this.filePanels[path]);
                // The panel is disposed after it leaves the flow panel, and its dictionary entry
                // is removed last.
                this.filePanels[path].Dispose();
                this.filePanels.Remove(path);
                this.logger.TraceFormat("Removing unnecessary file panel for path: {0}", path);
            }
        }
        private void UpdateStreamingStatusFilePanel(string path, DesktopStreamingItem item)
        {
            DesktopStreamingItem previousItem = this.previousItems[path];
            // Equal items skip the file panel's Update entirely.
            if (previousItem.Equals(item))
            {
                return;
            }
            StreamingStatusFilePanel filePanel = this.filePanels[path];
            filePanel.Update(item);
            this.logger.VerboseFormat("Updating file panel for path: {0}", path);
        }
        private void AddStreamingStatusFilePanel(string path, DesktopStreamingItem item)
        {
            // The indexer overwrites any entry already stored for the path instead of throwing.
            this.filePanels[path] = new StreamingStatusFilePanel(item, this, this.parentStreamingStatusForm);
            this.fileFlowPanel.Controls.Add(this.filePanels[path]);
        }

        public void ResizeWidth(int width)
        {
            SuspendComponents();
            foreach (StreamingStatusFilePanel panel in this.filePanels.Values)
            {
                panel.ResizeWidth(width);
            }
            // The description label gets the same width minus 100 as the file rows, for example
            // 300 for a width of 400.
            this.processDescLabel.Size = new Size(width - 100, this.processDescLabel.Size.Height);
            ResumeComponents();
        }
        /// <summary>
        /// When two items share a path the later one wins, so each path gets at most one panel.
        /// </summary>
        private Dictionary<string, DesktopStreamingItem> BuildItemsDictionary(IEnumerable<DesktopStreamingItem> items)
        {
            Dictionary<string, DesktopStreamingItem> currentItems = new Dictionary<string, DesktopStreamingItem>();
            foreach (DesktopStreamingItem item in items)
            {
                currentItems[item.path] = item;
            }
            return currentItems;
        }

        private ContextMenu CreateContextMenu()
        {
            ContextMenu menu = new ContextMenu();
            // Kept in a field so that UpdateRequestor can set its caption and Update can enable or
            // disable it. Method-group conversion to EventHandler picks the EventArgs overload of
            // OnFreeApplication.
            this.freeAppMenuItem = AddSimpleItem(menu, FreeApplicationCaption(), this.OnFreeApplication, true);
            return menu;
        }

        private MenuItem AddSimpleItem(ContextMenu menu, string text, EventHandler handler, bool isDefault)
        {
            MenuItem menuItem = new MenuItem();
            // DefaultItem true makes this the menu's default entry, drawn in bold.
            menuItem.DefaultItem = isDefault;
            menuItem.Text = text;
            menuItem.Click += handler;
            menu.MenuItems.Add(menuItem);
            return menuItem;
        }

        /// <summary>
        /// Runs the cancel on a new thread with the pid boxed as its argument, so the menu click
        /// returns at once.
        /// </summary>
        private void OnFreeApplication(object sender, EventArgs e)
        {
            Thread cancelProcessTransfersThread = new Thread(new ParameterizedThreadStart(CancelPendingIoForProcess));
            cancelProcessTransfersThread.Start(this.pid);
        }

        /// <summary>
        /// Unboxes the pid and runs the cancel under cancelPendingIoLock so overlapping menu
        /// requests go one at a time. Any exception is logged as a warning instead of escaping the
        /// thread, where an unhandled exception would end the process.
        /// </summary>
        private void CancelPendingIoForProcess(object data)
        {
            try
            {
                UInt32 pid = (UInt32)data;
                lock (cancelPendingIoLock)
                {
                    T.Self.GetTellerLogic().CancelPendingIoForProcess(pid);
                }
            }
            catch (Exception ex)
            {
                this.logger.WarnFormat("CancelPendingIoForProcess failed with exception: {0}", ex);
            }
        }

        /// <summary>
        /// Only a left-button release cancels, and the cancel runs directly on the UI thread that
        /// raised the event.
        /// </summary>
        private void OnFreeApplication(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                T.Self.GetTellerLogic().CancelPendingIoForProcess(this.pid);
            }
        }

        /// <summary>
        /// Disposes both tooltips on the disposing path; the base call then disposes the child
        /// controls, including the file panels still in the flow panel.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
            this.processToolTip.Dispose();
            this.toolTip.Dispose();
            base.Dispose(disposing);
        }
    }
}

/*
 * Runs a status window with two tabs: a general tab with a key/value list, a progress bar and an
 * about panel, and a data-protection tab with snooze, archive-view and backup-now buttons. The
 * constructor brands the form, fills the list with placeholder values and starts with the
 * data-protection tab removed. The public item fields and methods let other code update values,
 * labels, visibility, the tooltip and the selected tab. Visibility is tracked by state on the
 * controls themselves: whether an item sits in the list, and how many tab pages are present.
 * Closing by the user hides the form rather than disposing it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Ralsalia.Desktop.Common;
using System.Reflection;
using Microsoft.Win32;
using System.Diagnostics;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Notification
{
    public partial class StatusForm : Form
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(StatusForm));

        /// <summary>
        /// Each item holds its label in SubItems[0] and its value in SubItems[1]; the data and
        /// files items start with empty labels until SetDataProgressLabels fills them.
        /// </summary>
        public ListViewItem versionItem = new ListViewItem(NotifyResources.VersionLabel);
        public ListViewItem serverAddressItem = new ListViewItem(NotifyResources.ServerAddressLabel);
        public ListViewItem lastUploadTimeItem = new ListViewItem(NotifyResources.LastUploadTimeLabel);
        public ListViewItem actualBaseImageItem = new ListViewItem(NotifyResources.ActualBaseImageLabel);
        public ListViewItem hostNameItem = new ListViewItem(NotifyResources.HostNameLabel);
        public ListViewItem actualLayerItem = new ListViewItem(NotifyResources.ActualLayerLabel);
        public ListViewItem connectionItem = new ListViewItem(NotifyResources.ConnectionStatusLabel);
        public ListViewItem currentActionItem = new ListViewItem(NotifyResources.CurrentActionLabel);
        public ListViewItem dataItem = new ListViewItem("");
        public ListViewItem filesItem = new ListViewItem("");
        
        public StatusForm()
        {
            InitializeComponent();

            Text = Brand.GetBrandedProductName();
            Icon = NotificationResources.GetIcon("ConnectedIcon");
            logoPictureBox.Image = Brand.GetBrandedLogo();

            // The rebranded text, company link and icons are applied only when the branded name
            // differs from the non-branded product name; otherwise the designer resources stay as
            // they are.
            if (Text != NotifyResources.NonBrandedProductName)
            {
                snoozeDescriptionLabel.Text = Brand.Rebrand(snoozeDescriptionLabel.Text);
                linkLabel.Text = Brand.GetBrandedCompanyUrl();

                snoozePictureBox.Image = NotificationResources.GetIcon("SnoozedIcon").ToBitmap();
                backupPictureBox.Image = NotificationResources.GetIcon("UploadIcon").ToBitmap();
                viewArchiveFilesPictureBox.Image = NotificationResources.GetIcon("RestoreIcon").ToBitmap();
            }

            // Every item gets a second subitem here, so index 1 exists before SetItem or other
            // code writes a value into it.
            versionItem.SubItems.Add(Assembly.GetExecutingAssembly().GetName().Version.ToString());
            serverAddressItem.SubItems.Add(NotifyResources.NotAvailable);
            lastUploadTimeItem.SubItems.Add(NotifyResources.NotAvailable);
            hostNameItem.SubItems.Add(NotifyResources.NotAvailable);
            actualBaseImageItem.SubItems.Add(NotifyResources.NotAvailable);
            actualLayerItem.SubItems.Add(NotifyResources.NotAvailable);
            connectionItem.SubItems.Add(NotifyResources.NotAvailable);
            currentActionItem.SubItems.Add(NotifyResources.NotAvailable);
            dataItem.SubItems.Add("");
            filesItem.SubItems.Add("");

            // The base image and layer items are left out on purpose;
            // SetLayerInformationVisibility inserts them later at fixed positions.
            listView.Items.Add(versionItem);
            listView.Items.Add(serverAddressItem);
            listView.Items.Add(connectionItem);
            listView.Items.Add(lastUploadTimeItem);
            listView.Items.Add(hostNameItem);
            listView.Items.Add(currentActionItem);
            listView.Items.Add(filesItem);
            listView.Items.Add(dataItem);
            
            // A width of -1 sizes the label column to its longest item.
            listView.Columns[0].Width = -1;

            // The tab is re-added only through SetDataProtectionVisibility.
            tabControl.TabPages.Remove(dataProtectionTabPage);
        }

        /// <summary>
        /// An update is skipped when the text already matches, so repeated calls with the same
        /// value leave the item unchanged.
        /// </summary>
        private void SetItem(ListViewItem item, int index, string text)
        {
            if (item.SubItems[index].Text == text)
                return;

            item.SubItems[index].Text = text;
        }

        public void SetDataProgressLabels()
        {
            SetItem(dataItem, 0, NotifyResources.DataLabel);
            SetItem(filesItem, 0, NotifyResources.FilesLabel);
        }

        public void ClearProgressItems()
        {
            SetItem(dataItem, 0, "");
            SetItem(filesItem, 0, "");
            SetItem(dataItem, 1, "");
            SetItem(filesItem, 1, "");
        }

        /// <summary>
        /// With the starting order version, server, connection, last upload, host name, base lands
        /// at index 4 before host name, and layer at 5 right after it; if base is hidden, layer
        /// goes after host name instead.
        /// </summary>
        public void SetLayerInformationVisibility(bool showBase, bool showLayer)
        {
            SetListViewVisibility(actualBaseImageItem, 4, showBase);
            SetListViewVisibility(actualLayerItem, 5, showLayer);
        }

        private void SetListViewVisibility(ListViewItem item, int index, bool visiblity)
        {
            // An item counts as visible when it belongs to a ListView, so inserting or removing it
            // is the only state kept.
            bool visible = item.ListView != null;

            if (visiblity == visible)
                return;

            if (visiblity)
                listView.Items.Insert(index, item);
            else
                listView.Items.Remove(item);

            AutoSizeFirstColumn();
        }

        private void AutoSizeFirstColumn()
        {
            listView.Columns[0].AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
        }

        /// <summary>
        /// The tab count is the state: 2 means both tabs are shown and 1 means only general. When
        /// showing, general is removed and both are re-added so data protection comes first.
        /// </summary>
        public void SetDataProtectionVisibility(bool shouldBeVisible)
        {
            if (shouldBeVisible)
            {
                if (tabControl.TabPages.Count == 2)
                    return;

                tabControl.TabPages.RemoveAt(0);
                tabControl.TabPages.Add(dataProtectionTabPage);
                tabControl.TabPages.Add(generalTabPage);
            }
            else
            {
                if (tabControl.TabPages.Count == 1)
                    return;

                tabControl.TabPages.Remove(dataProtectionTabPage);
            }
        }

        private void StatusForm_Load(object sender, EventArgs e)
        {
            // The value column is fixed at 250 pixels; without visual styles the list takes the
            // control colour to blend into the page.
            listView.Columns[1].Width = 250;
            if (!Application.RenderWithVisualStyles)
                listView.BackColor = SystemColors.Control;
        }

        /// <summary>
        /// Only user-initiated closes are intercepted; other close reasons go ahead. A user close
        /// is always cancelled, and the form is hidden only when it has a control box.
        /// </summary>
        private void StatusForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!IsUserCloseRequest(e))
                return;

            if (IsHideAllowed())
                this.Visible = false;

            e.Cancel = true;
        }

        private bool IsHideAllowed()
        {
            return ControlBox; // user has the right to cancel window
        }

        private static bool IsUserCloseRequest(FormClosingEventArgs e)
        {
            return e.CloseReason == CloseReason.UserClosing;
        }

        public ProgressBar GetProgressBar()
        {
            return progressBar;
        }

        private void OnLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // A failure to open the link is logged as a warning and not rethrown.
                linkLabel.LinkVisited = true;
                Process.Start(Brand.GetBrandedCompanyUrl());
            }
            catch (Exception ex)
            {
                logger.WarnFormat("OnLinkClicked failed to open company URL, message: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Any selection is cleared at once, so rows never stay highlighted.
        /// </summary>
        private void listView_SelectedIndexChanged(object sender, EventArgs e)
        {
            //To prevent highligh row
            listView.SelectedItems.Clear();
        }

        public void SwitchToDataProtection()
        {
            tabControl.SelectedTab = dataProtectionTabPage;
        }

        private void StatusForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape hides the form, and Ctrl+Alt+S starts the configurator; both checks run on
            // every key press.
            if (e.KeyCode == Keys.Escape)
                Hide();

            if (e.KeyCode == Keys.S && e.Control && e.Alt) 
                RunConfigTool();
        }

        private void RunConfigTool()
        {
            const string CONFIGURATOR_NAME = "Ralsalia.Desktop.Configurator.exe";

            try
            {
                // A failed launch is logged as a warning and the form carries on.
                ToolLauncher.StartTool(CONFIGURATOR_NAME, true);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to start configurator: {0}", ex.Message);
            }
        }

        public void SetListViewTooltip(string currentAction)
        {
            // The tooltip is reset only when the text differs from the current one.
            if (toolTip.GetToolTip(listView).Equals(currentAction))
                return;

            toolTip.SetToolTip(listView, currentAction);
        }

        private void backupNowButton_Click(object sender, EventArgs e) //backup now
        {
            T.Self.GetTellerLogic().UploadNow();
        }

        private void viewArchiveFilesButton_Click(object sender, EventArgs e)
        {
            var folderBrowser = new FolderBrowserDialog
            {
                Description = NotifyResources.SelectFolderToViewArchiveFiles
            };

            // Cancelling the folder dialog ends the handler without viewing any archive.
            if (folderBrowser.ShowDialog() != DialogResult.OK)
                return;

            // The timestamps picked in the archive view for the chosen folder are passed on
            // unchanged.
            var pickedTimeStamps = TimeMachineHelper.ViewAllArchivedFilesForDirectory(folderBrowser.SelectedPath);
            T.Self.GetRecycleBinLogic().Go(pickedTimeStamps);
        }

        private void mediumSnoozeButton_Click(object sender, EventArgs e)
        {
            // Sender and arguments are forwarded as received.
            SnoozeHandler.OnMediumSnooze(sender, e);
        }

        public void SwitchToGeneral()
        {
            tabControl.SelectedTab = generalTabPage;
        }
    }
}

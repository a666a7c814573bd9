/*
 * Shows the streaming progress of one file as a three-row panel: the file path, a progress bar
 * from 0 to 100, and a text line with current and total sizes in kilobytes. The constructor builds
 * the child controls and routes every click on the panel or its children to the owning form,
 * together with the process panel that holds this one. It then fills in the first values. Later
 * calls to Update refresh the bar and the size text, and ResizeWidth keeps the bar and the path
 * label 100 pixels narrower than the width it is given.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Notification
{
    public class StreamingStatusFilePanel : TableLayoutPanel
    {
        /// <summary>
        /// Passed back to the form on every click so the form knows which process the clicked file
        /// belongs to; cleared on Dispose.
        /// </summary>
        private StreamingStatusProcessPanel streamingStatusProcessPanel;
        private StreamingStatusForm parentStreamingStatusForm;

        private ProgressBar fileProgressBar = new ProgressBar();
        private PathEllipsisLabel fileNameLabel = new PathEllipsisLabel();
        private Label progressLabel = new Label();

        private ToolTip pathToolTip = new ToolTip();

        /// <summary>
        /// SetupProgressLabel reads fileNameLabel's font, so it runs after SetupFileNameLabel. The
        /// closing Update call makes the panel start with the item's byte counts rather than an
        /// empty size text.
        /// </summary>
        public StreamingStatusFilePanel(DesktopStreamingItem item, StreamingStatusProcessPanel parent, StreamingStatusForm parentStreamingStatusForm)
        {
            this.streamingStatusProcessPanel = parent;
            this.parentStreamingStatusForm = parentStreamingStatusForm;
            SetupPanel();
            SetupProgressBar();
            SetupFileNameLabel(item.path);
            SetupProgressLabel();
            SetupToolTip(item.path);
            this.fileProgressBar.Click += this.HandleOnClick;
            this.fileNameLabel.Click += this.HandleOnClick;
            this.progressLabel.Click += this.HandleOnClick;
            this.Click += this.HandleOnClick;

            Update(item);
        }

        private void SetupToolTip(String path)
        {
            this.pathToolTip.ReshowDelay = 500;
            this.pathToolTip.ShowAlways = true;
            this.pathToolTip.SetToolTip(this.fileNameLabel, path);
            // Turning the tooltip off and on each time the pointer enters the label re-arms it, so
            // it can show the full path again on each new visit.
            this.fileNameLabel.MouseEnter += (param0, param1) => { this.pathToolTip.Active = false; this.pathToolTip.Active = true; };
        }

        /// <summary>
        /// The panel, its progress bar and both labels all route their clicks here.
        /// </summary>
        private void HandleOnClick(object sender, EventArgs eventArgs)
        {
            this.parentStreamingStatusForm.OnStreamingStatusFormClick(this.streamingStatusProcessPanel);
        }

        public void Update(DesktopStreamingItem item)
        {
            // Percentage gives 0 for a zero total. Otherwise 512 of 2048 bytes gives 25.0, and the
            // int cast truncates, so 99.9 shows as 99.
            double percents = this.Percentage(item.currentBytes, item.totalBytes);
            this.fileProgressBar.Value = (int)percents;
            this.progressLabel.Text = String.Format(NotifyResources.FileStreamingProgressFormat, BytesToKb(item.currentBytes), BytesToKb(item.totalBytes));
        }

        /// <summary>
        /// Divides as a double and truncates on the cast back, so 1536 bytes gives 1.5 and then 1
        /// KB, and anything under 1024 bytes shows as 0.
        /// </summary>
        private ulong BytesToKb(ulong bytes)
        {
            return (ulong)(bytes / 1024.0);
        }

        /// <summary>
        /// Only the bar and the path label are resized, each to width minus 100 with its height
        /// kept, so a width of 400 gives 300.
        /// </summary>
        public void ResizeWidth(int width)
        {
            this.fileProgressBar.Size = new Size(width - 100, this.fileProgressBar.Size.Height);
            this.fileNameLabel.Size = new Size(width - 100, this.fileNameLabel.Size.Height);
        }

        /// <summary>
        /// Sets up one column at full width with three auto-sized rows: the path label in row 0,
        /// the bar in row 1 and the size text in row 2.
        /// </summary>
        private void SetupPanel()
        {
            this.AutoSize = true;
            this.ColumnCount = 1;
            this.RowCount = 3;
            this.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.Controls.Add(this.fileNameLabel, 0, 0);
            this.Controls.Add(this.fileProgressBar, 0, 1);
            this.Controls.Add(this.progressLabel, 0, 2);
            this.Location = new Point(3, 3);
            this.Name = "filePanel";
            this.Size = new Size(396, 46);
        }

        private void SetupProgressBar()
        {
            this.fileProgressBar.Location = new Point(9, 19);
            this.fileProgressBar.Name = "fileProgressBar";
            this.fileProgressBar.Size = new Size(373, 15);
            this.fileProgressBar.Value = 0;
            this.fileProgressBar.Dock = DockStyle.Fill;
            // A Maximum of 100 matches the percentage scale that Update writes into Value.
            this.fileProgressBar.Maximum = 100;
            this.fileProgressBar.Margin = new Padding(0, 0, 0, 0);
        }

        private void SetupFileNameLabel(string filePath)
        {
            this.fileNameLabel.AutoEllipsis = false;
            // Auto-sizing is off so that the label's width comes from the dock fill and
            // ResizeWidth rather than from the length of the path.
            this.fileNameLabel.AutoSize = false;
            this.fileNameLabel.Text = filePath;
            this.fileNameLabel.Name = "fileNameLabel";
            this.fileNameLabel.Dock = DockStyle.Fill;
            // Gives the label its own Font object, built from the name, size, style and unit of
            // its current font.
            this.fileNameLabel.Font = new Font(this.fileNameLabel.Font.Name, this.fileNameLabel.Font.Size, this.fileNameLabel.Font.Style, this.fileNameLabel.Font.Unit);
            this.fileNameLabel.Margin = new Padding(0, 0, 0, 0);
        }

        private void SetupProgressLabel()
        {
            this.progressLabel.AutoSize = true;
            this.progressLabel.Name = "progressLabel";
            this.progressLabel.Text = "";
            this.progressLabel.TextAlign = ContentAlignment.TopRight;
            this.progressLabel.Dock = DockStyle.Fill;
            // The bottom margin of 15 leaves space below the size text before whatever follows
            // this panel.
            this.progressLabel.Margin = new Padding(0, 3, 0, 15);
            // Uses the path label's family, style and unit, one point smaller.
            this.progressLabel.Font = new Font(this.fileNameLabel.Font.Name, this.fileNameLabel.Font.Size - 1.0f, fileNameLabel.Font.Style, fileNameLabel.Font.Unit);
        }

        /// <summary>
        /// Callers must keep current at or below total, since any result above 100 goes straight
        /// into the bar's Value.
        /// </summary>
        private double Percentage(UInt64 current, UInt64 total)
        {
            if (total == 0)
            {
                return 0.0;
            }
            return 100.0 * ((double)current / (double)total);
        }
        /// <summary>
        /// Does work only on the disposing path: it disposes the path tooltip and drops the process
        /// panel reference, then the base class disposes the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
            this.pathToolTip.Dispose();
            this.streamingStatusProcessPanel = null;
            base.Dispose(disposing);
        }
    }
}

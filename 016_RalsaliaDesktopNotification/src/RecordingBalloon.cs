/*
 * Shows a small, always-on-top window near the lower right of the primary screen that reports
 * recording progress. UpdateRecordingBalloon maps a service status to an icon, a message and a
 * title, then calls one of two ShowRecordingBalloon overloads; the status-based one also works out
 * a percentage. Both lead to ShowWithProgress or ShowWithoutProgress. These compare the requested
 * title with the one on screen, then either only refresh the bar or rebuild the window through
 * HideAndShow. The title label's text is the shared state that decides whether a rebuild happens.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Ralsalia.Common;
using Ralsalia.Common.Resources;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Desktop.Notification
{
    public class RecordingBalloon : Form
    {
        public RecordingBalloon()
        {
            // InitializeComponent must run first because the lines below use progressBar,
            // titleLabel and the control collection it fills.
            InitializeComponent();
            Text = Brand.GetBrandedProductName();
            progressBar.Maximum = 100;
            progressBar.Minimum = 0;
            Icon = NotificationResources.GetIcon("ConnectedIcon");
            InitFonts();
            ResizeRedraw = true;
        }

        private void InitFonts()
        {
            Font = SystemFonts.MessageBoxFont;
            // Only the direct children, iconBox and the flow panel, are set here; descriptionLabel
            // and progressBar inherit the panel's font, while titleLabel keeps the font set
            // explicitly in InitializeComponent until the line below.
            foreach (Control control in Controls)
            {
                control.Font = SystemFonts.MessageBoxFont;
            }
            titleLabel.Font = new Font(titleLabel.Font, FontStyle.Bold);
        }

        private void SetLocation()
        {
            // The working area excludes the taskbar, and the window is placed 50 pixels in from
            // its right and bottom. For example, a 1920×1040 area and a 366×132 window give (1504,
            // 858).
            Rectangle r = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(r.Width - Width - 50, r.Height - Height - 50);
        }

        private void RecordingBalloon_Load(object sender, EventArgs e)
        {
        }

        public void ShowWithoutProgress(string desiredTitle, string desiredMessage, Icon icon)
        {
            // A visible balloon with the same title, compared ignoring case, is left as it is, so
            // its message and icon are not refreshed.
            if (Visible && HasSameTitle(desiredTitle))
            {
                return;
            }

            HideAndShow(desiredTitle, desiredMessage, icon, null);
        }

        public void ShowWithProgress(
            string desiredTitle, string desiredMessage, int percent, Icon icon)
        {
            // With the same title only the bar moves, so the window is not hidden and shown again;
            // a percent outside 0–100 makes ProgressBar.Value throw ArgumentOutOfRangeException.
            if (Visible && HasSameTitle(desiredTitle))
            {
                progressBar.Value = percent;
                return;
            }

            HideAndShow(desiredTitle, desiredMessage, icon, percent);
        }

        private bool HasSameTitle(string desiredTitle)
        {
            return string.Equals(titleLabel.Text, desiredTitle, StringComparison.OrdinalIgnoreCase);
        }

        private void HideAndShow(string desiredTitle, string desiredMessage, Icon icon, int? percent)
        {
            // SetLocation runs after Show, so the position is computed from the size AutoSize
            // gives the new text.
            Hide();


            titleLabel.Text = desiredTitle;
            descriptionLabel.Text = desiredMessage;
            iconBox.Image = icon.ToBitmap();

            // A null percent selects the marquee style; the bar is made visible in both branches.
            if (percent == null)
            {
                progressBar.Visible = true;
                progressBar.Style = ProgressBarStyle.Marquee;
            }
            else
            {
                progressBar.Visible = true;
                progressBar.Value = (int)percent;
                progressBar.Style = ProgressBarStyle.Blocks;
            }

            base.Show();
            SetLocation();
        }

        private void RecordingBalloon_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only closes started by the user are cancelled; a close from code or from system
            // shutdown still goes through.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                const int WS_SYSMENU = 0x00080000;
                CreateParams cp = base.CreateParams;

                // Clearing WS_SYSMENU removes the window menu and the close button from the
                // caption.
                cp.Style &= ~WS_SYSMENU;

                return cp;
            }
        }

        private Icon desiredIcon = null;

        public void UpdateRecordingBalloon(DesktopServiceStatus status)
        {
            // Any state not listed hides the balloon without disposing it, so a later update can
            // show it again.
            switch (status.state)
            {
                case DesktopState.PreLayerRecording:
                case DesktopState.PreLayerRecording_Initializing:
                    ShowRecordingBalloon(
                        status, "CameraInitializingIcon", "PrescanStartedMessage");
                    break;

                case DesktopState.PostLayerRecording:
                case DesktopState.PostLayerRecording_Initializing:
                    ShowRecordingBalloon(
                        status, "CameraUploadIcon", "PostscanStartedMessage");
                    break;

                case DesktopState.RecordingLayer:
                    ShowRecordingBalloon(
                        DesktopState.RecordingLayer, "CameraRecordingIcon", "UserShouldInstallMessage");
                    break;

                default:
                    Hide();
                    break;
            }
        }

        private void ShowRecordingBalloon(DesktopServiceStatus status, string icon, string message)
        {
            string desiredTitle = GetDesktopStateString(status.state);
            desiredIcon = NotificationResources.GetIcon(icon);
            // GetProgressPercent returns a uint, which is widened to ulong here and then cast to
            // int.
            ulong percent = GetProgressPercent(status);
            ShowWithProgress(desiredTitle, NotificationResources.GetString(message), (int)percent, desiredIcon);
        }

        private static string GetDesktopStateString(DesktopState state)
        {
            // The initializing post phase gets the same title as PostLayerRecording, so moving
            // between the two keeps the title and ShowWithProgress only updates the bar.
            if (state == DesktopState.PostLayerRecording_Initializing)
            {
                state = DesktopState.PostLayerRecording;
            }
            return DesktopStateString.GetDesktopStateString(state);
        }

        private uint GetProgressPercent(DesktopServiceStatus status)
        {
            uint percentState =
                DesktopTransferProgress.GetProgressPercent(status.supplementState, status.progress);
            int offset = GetInitializeOffset(status.state);
            double quota = GetInitializeQuota(status.state);
            // Worked example: PostLayerRecording at 40% shows 50 + 0.5 × 40 = 70, its _Initializing phase at 40% shows
            // 0 + 0.5 × 40 = 20, and every other state shows the raw percentage.
            return (uint)(offset + (int)(quota * percentState));
        }

        /// <summary>
        /// Together with the quota, this splits the bar for the post phase: the initializing phase
        /// fills 0–50 and PostLayerRecording fills 50–100.
        /// </summary>
        private static int GetInitializeOffset(DesktopState status)
        {
            switch (status)
            {
                case DesktopState.PostLayerRecording: return 50;
                case DesktopState.PostLayerRecording_Initializing: return 0;
                default: return 0;
            }
        }

        private static double GetInitializeQuota(DesktopState status)
        {
            switch (status)
            {
                case DesktopState.PostLayerRecording: return 0.5;
                case DesktopState.PostLayerRecording_Initializing: return 0.5;
                default: return 1;
            }
        }

        private void ShowRecordingBalloon(DesktopState state, string icon, string message)
        {
            string desiredTitle = GetDesktopStateString(state);
            desiredIcon = NotificationResources.GetIcon(icon);
            ShowWithoutProgress(desiredTitle, NotificationResources.GetString(message), desiredIcon);
        }

        private IContainer components = null;
        private PictureBox iconBox;
        public Label descriptionLabel;
        public Label titleLabel;
        private FlowLayoutPanel flowLayoutPanel1;
        private ProgressBar progressBar;

        /// <summary>
        /// Nothing in InitializeComponent assigns components, so it stays null and only the base
        /// disposal runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A top-down panel stacks the title, the description and the progress bar. The labels wrap
        /// at 311 pixels through MaximumSize, and the form grows and shrinks to fit.
        /// </summary>
        private void InitializeComponent()
        {
            iconBox = new PictureBox();
            descriptionLabel = new Label();
            titleLabel = new Label();
            flowLayoutPanel1 = new FlowLayoutPanel();
            progressBar = new ProgressBar();
            ((ISupportInitialize)iconBox).BeginInit();
            flowLayoutPanel1.SuspendLayout();
            SuspendLayout();

            iconBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            iconBox.Location = new Point(322, 12);
            iconBox.Name = "iconBox";
            iconBox.Size = new Size(32, 32);
            iconBox.TabIndex = 2;
            iconBox.TabStop = false;

            descriptionLabel.AutoSize = true;
            descriptionLabel.Location = new Point(3, 13);
            descriptionLabel.MaximumSize = new Size(311, 0);
            descriptionLabel.Name = "descriptionLabel";
            descriptionLabel.Size = new Size(0, 13);
            descriptionLabel.TabIndex = 2;

            titleLabel.AutoSize = true;
            titleLabel.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
            titleLabel.Location = new Point(3, 0);
            titleLabel.MaximumSize = new Size(311, 0);
            titleLabel.Name = "titleLabel";
            titleLabel.Size = new Size(0, 13);
            titleLabel.TabIndex = 1;

            flowLayoutPanel1.AutoSize = true;
            flowLayoutPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowLayoutPanel1.Controls.Add(titleLabel);
            flowLayoutPanel1.Controls.Add(descriptionLabel);
            flowLayoutPanel1.Controls.Add(progressBar);
            flowLayoutPanel1.FlowDirection = FlowDirection.TopDown;
            flowLayoutPanel1.Location = new Point(7, 7);
            flowLayoutPanel1.MaximumSize = new Size(310, 0);
            flowLayoutPanel1.Name = "flowLayoutPanel1";
            flowLayoutPanel1.Padding = new Padding(0, 0, 0, 5);
            flowLayoutPanel1.Size = new Size(306, 54);
            flowLayoutPanel1.TabIndex = 4;

            progressBar.Location = new Point(3, 29);
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(300, 17);
            progressBar.TabIndex = 3;

            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            ClientSize = new Size(366, 132);
            Controls.Add(iconBox);
            Controls.Add(flowLayoutPanel1);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "RecordingBalloon";
            ShowInTaskbar = false;
            TopMost = true;
            FormClosing += new FormClosingEventHandler(RecordingBalloon_FormClosing);
            Load += new EventHandler(RecordingBalloon_Load);
            ((ISupportInitialize)iconBox).EndInit();
            flowLayoutPanel1.ResumeLayout(false);
            flowLayoutPanel1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}

/*
 * Shows a topmost popup about a file request, with the message, the requesting process name and
 * icon, the file path, and a status picture. ShowMe fills in the data, restores full opacity,
 * shows the form near the bottom-right of the primary screen and starts a 15-second HideTimer.
 * When that timer expires, FadeTimer lowers opacity every 100 ms until the form hides. HideMe
 * starts the fade early, but only for the file path currently shown. While allowed, mouse movement
 * over the balloon restarts the countdown, and a user close only hides the form so it can be
 * reused.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Ralsalia.Common.Logger;
using log4net;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Notification
{
    public partial class StreamingBalloon : Form
    {
        /// <summary>
        /// Created in code rather than by the designer; each tick lowers opacity one step.
        /// </summary>
        private readonly Timer FadeTimer = new Timer();
        /// <summary>
        /// Set by ShowMe and cleared by HideMe, so mouse movement cannot cancel a fade that HideMe
        /// requested.
        /// </summary>
        private bool allowUserToRestartHideTimer;
        private readonly ILogger logger = LogFactory.GetLogger(typeof (StreamingBalloon));

        public StreamingBalloon()
        {
            InitializeComponent();

            Text = Brand.GetBrandedProductName();
            MaximizeBox = false;
            InitializeTimers();
        }

        public string RequestorPath { get; private set; }
        public StreamingAnnounceType MessageType { get; private set; }
        public string RequestedFilePath { get; private set; }

        public bool AlreadyClicked { get; set; }

        private void InitializeTimers()
        {
            FadeTimer.Tick += FadeIteration;
            FadeTimer.Interval = 100;
            FadeTimer.Enabled = false;

            HideTimer.Tick += StartFading;
            HideTimer.Interval = 15000;
        }

        private void InitializeClicks()
        {
            messageLabel.Click += StreamingBalloonOnClick;
            iconBox.Click += StreamingBalloonOnClick;
            progressBox.Click += StreamingBalloonOnClick;
            StreamingBalloonPanel.Click += StreamingBalloonOnClick;
        }

        /// <summary>
        /// Re-raises the click as the form's own Click event, so subscribers to the balloon see
        /// clicks on any child control.
        /// </summary>
        private void StreamingBalloonOnClick(object sender, EventArgs eventArgs)
        {
            OnClick(eventArgs);
        }

        private void SetLocation()
        {
            Rectangle sa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            // Keeps a 50-pixel margin from the right and bottom edges, e.g. a 1920x1040 working
            // area with a 380x150 window gives (1490, 840).
            Location = new Point(sa.Width - Width - 50, sa.Height - Height - 50);
        }

        /// <summary>
        /// Does nothing for a null path, a hidden balloon, or a path that differs from the one
        /// shown (ordinal, case-sensitive), so a late hide for an earlier file cannot fade a newer
        /// announcement.
        /// </summary>
        public void HideMe(string filePath)
        {
            if (filePath == null || RequestedFilePath == null)
            {
                return;
            }
            if (!Visible)
            {
                return;
            }

            string currently = string.Copy(RequestedFilePath);
            if (currently != filePath)
            {
                return;
            }

            allowUserToRestartHideTimer = false;
            HideTimer.Stop();
            FadeTimer.Start();
        }

        public void ShowMe(string message, string filePath, string requestorPath, string requestorName,
            StreamingAnnounceType type)
        {
            AlreadyClicked = false;
            allowUserToRestartHideTimer = true;

            // A reused balloon may be mid-fade; StopFade restores opacity 1.0 before it is shown
            // again.
            StopFade();
            HideTimer.Stop();
            SetRelevantPictureBox(type);
            UpdateData(message, filePath, requestorPath, requestorName, type);
            Show();
            SetLocation();
            logger.TraceFormat("ShowMe filePath={0} requestorPath={1} type={2} called, starting hide timer.", filePath,
                requestorPath, type);
            HideTimer.Start();
        }

        /// <summary>
        /// Blocking and Downloading reuse the designer's default image. Any type other than Completed
        /// shows the error image.
        /// </summary>
        private void SetRelevantPictureBox(StreamingAnnounceType type)
        {
            var resources = new ComponentResourceManager(typeof (StreamingBalloon));
            if (type == StreamingAnnounceType.Blocking || type == StreamingAnnounceType.Downloading)
            {
                progressBox.Image = (Image) resources.GetObject("progressBox.Image");
            
            }
            else if (type == StreamingAnnounceType.Completed)
            {
                progressBox.Image = imageList.Images["ok.png"];
            }
            else
            {
                progressBox.Image = imageList.Images["error.png"];
            }
        }

        private void UpdateData(string message, string filePath, string requestorPath, string requestorName,
            StreamingAnnounceType type)
        {
            RequestorPath = requestorPath;
            MessageType = type;
            RequestedFilePath = filePath;

            SuspendLayout();
            messageLabel.Text = message;
            FilePath.Text = filePath;
            FilePath.AutoEllipsis = true;
            ProcName.Text = requestorName;
            ProcName.AutoEllipsis = true;
            iconBox.Image = ExecutableInfo.GetExecutableIcon(requestorPath).ToBitmap();
            ResumeLayout();
        }

        private void FadeIteration(Object o, EventArgs e)
        {
            // The 0.05 threshold absorbs rounding in the repeated 0.1 steps, so from full opacity
            // the form hides after about eleven ticks, roughly 1.1 seconds.
            if (Opacity <= 0.05)
            {
                Hide();
                FadeTimer.Stop();
            }
            else
            {
                Opacity -= 0.1;
            }
        }

        private void StartFading(Object o, EventArgs e)
        {
            logger.TraceFormat("HideTimer expired, starting to fade.");
            // Stopped so it does not fire again every 15 seconds during or after the fade.
            HideTimer.Stop();
            FadeTimer.Start();
        }

        private void StopFade()
        {
            FadeTimer.Stop();
            Opacity = 1.0;
        }

        /// <summary>
        /// Lets the balloon appear without taking focus from the window the user is working in.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        private void StreamingBalloon_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only user-initiated closes are turned into hiding; other close reasons let the form
            // close normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }

        private void StreamingBalloon_Load(object sender, EventArgs e)
        {
            ShowInTaskbar = false;
        }

        private void RestartHideTimer(object sender, MouseEventArgs e)
        {
            if (!allowUserToRestartHideTimer)
                return;
            // Stop followed by Start makes the countdown begin again from the full interval.
            HideTimer.Stop();
            // If the fade had already begun, the balloon returns to full opacity.
            if (FadeTimer.Enabled)
                StopFade();
            HideTimer.Interval = 15000; //15 seconds.
            HideTimer.Start();
        }
    }
}

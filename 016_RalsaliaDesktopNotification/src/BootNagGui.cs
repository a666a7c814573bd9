using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// The restart question: why a restart is needed, a countdown when it has a timeout, and the
    /// buttons to restart now or later. Closing the window leaves the question open.
    /// </summary>
    public class BootNagGui : Form, IBootNagGui
    {
        private readonly Label messageLabel = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 60 };
        private readonly Label countdownLabel = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 20 };
        private readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Top, Height = 18 };
        private readonly Button restartNowButton = new Button { AutoSize = true };
        private readonly Button laterButton = new Button { AutoSize = true };
        private bool withTimeout;

        public BootNagGui()
        {
            Text = Brand.GetBrandedProductName();
            Icon = NotificationResources.GetIcon("PendingIcon");
            ClientSize = new Size(380, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            Padding = new Padding(10);
            restartNowButton.Text = NotifyResources.RestartNow;
            laterButton.Text = NotifyResources.RestartLater;
            restartNowButton.Click += (sender, e) => OnAnswer(true);
            laterButton.Click += (sender, e) => OnAnswer(false);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.Add(laterButton);
            buttons.Controls.Add(restartNowButton);
            Controls.Add(buttons);
            Controls.Add(progressBar);
            Controls.Add(countdownLabel);
            Controls.Add(messageLabel);
            FormClosing += OnFormClosing;
        }

        public bool IsVisible
        {
            get { return Visible; }
        }

        public void SetRebootRequestType(RebootRequestType rebootRequestType, bool showProgress)
        {
            messageLabel.Text = Brand.Rebrand(NotificationResources.GetString(rebootRequestType + "RebootMessage"));
            withTimeout = showProgress;
            laterButton.Visible = showProgress;
            restartNowButton.Visible = showProgress;
        }

        public void ShowGui(bool showProgress, uint bootNagTimeoutInSeconds)
        {
            progressBar.Visible = showProgress;
            countdownLabel.Visible = showProgress;
            progressBar.Maximum = (int)bootNagTimeoutInSeconds;
            UpdateProgress((int)bootNagTimeoutInSeconds);
            Show();
            GuiUtils.BringToTop(this);
        }

        public void HideGui()
        {
            Hide();
        }

        /// <summary>
        /// seconds is the time left before the restart.
        /// </summary>
        public void UpdateProgress(int seconds)
        {
            progressBar.Value = Math.Max(0, Math.Min(progressBar.Maximum, seconds));
            countdownLabel.Text = string.Format(NotifyResources.RestartCountdownFormat, SnoozeStrings.GetHumanReadableMinutesString((seconds + 59) / 60));
        }

        private void OnAnswer(bool restart)
        {
            BootNagLogic.Answer(restart);
            Hide();
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }
    }
}

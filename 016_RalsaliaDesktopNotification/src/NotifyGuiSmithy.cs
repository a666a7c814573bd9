namespace Ralsalia.Desktop.Notification
{
    using System.Windows.Forms;
    using Microsoft.Win32;
    using Ralsalia.Common;
    using Ralsalia.Common.Logger;
    using Ralsalia.Desktop.Common;

    /// <summary>
    /// Variant of NotifyGui used when the tray client starts in preinstallation mode; only
    /// overrides behaviour that differs there.
    /// </summary>
    public class NotifyGuiSmithy : NotifyGui
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(NotifyGuiSmithy));

        /// <summary>
        /// WinPE mode has its own "explorer", a single-purpose mirageNotificationTool.exe.
        /// This should not be confused as a "non priviliged" mode (like in regular system)
        /// Since we own the "explorer" we can figure various issues.
        /// Choose only what is needed, no extra UI.
        /// </summary>
        public NotifyGuiSmithy()
        {
            logger.Info("Starting NotifyGui in WinPE mode");
            // The status form must exist before its ControlBox is changed, so it is shown first.
            this.ShowStatusForm();
            // Without a control box the user cannot close the windows, since this process is the
            // only shell.
            this.statusForm.ControlBox = false;
            this.credentialsGui.ControlBox = false;
        }

        /// <summary>
        /// Windows + WinPE... some things that exists all the time, don't work in WinPE.
        /// </summary>
        protected override bool IsDataProtectionEnabled() { return false; }

        /// <summary>
        /// Left empty so the base class never touches the taskbar in this mode.
        /// </summary>
        protected override void UpdateWin7TaskbarProgress(int value, int max)
        {
            // Windows 7 does not exist in WinPE mode
        }

        protected override void ClearTaskbarProgress()
        {
            // Windows 7 does not exist in WinPE mode
        }

        public override void AskForCredentials(string userMessage, AuthenticateType authType)
        {
            logger.InfoFormat("In WinPE mode asking to show credentials gui, reason: {0}", authType);

            // Only login prompts reach the base dialog; every other reason returns without any UI.
            if (authType == AuthenticateType.External) {
                base.AskForCredentials(userMessage, authType);
            }

            // WinPE nuance: we don't nag the user about anything besides login to the service...
            // NOTE: we don't call base.AskForCredentials(...) for any other reason
        }
    }
}

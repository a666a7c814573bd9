using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;

namespace SysreportComposer
{
    /// <summary>
    /// Holds the fields the user filled in over the wizard's steps and turns them into the summary
    /// text, the collection command and the schedule.
    /// </summary>
    public class SysreportComposerSummaryCoordinator
    {
        private readonly TextBox txtSummaryBox;
        private readonly ComboBox cmbSysreportLevel;
        private readonly TextBox txtFtpPath;
        private readonly TextBox txtFtpUsername;
        private readonly TextBox txtFtpPassword;
        private readonly TextBox txtCustomerName;
        private readonly TextBox txtDbFilePath;
        private readonly CheckBox chkScheduleAutoSysreport;

        /// <summary>
        /// The day check boxes come Monday first.
        /// </summary>
        public SysreportComposerSummaryCoordinator(TextBox txtSummaryBox, List<CheckBox> dayCheckBoxes, TextBox txtScheduleHour,
            TextBox txtScheduleMinute, ComboBox cmbSysreportLevel, TextBox txtFtpPath, TextBox txtFtpUsername, TextBox txtFtpPassword,
            TextBox txtMirageUsername, PasswordBox txtMiragePassword, TextBox txtCustomerName, TextBox txtDbFilePath,
            CheckBox chkScheduleAutoSysreport)
        {
            this.txtSummaryBox = txtSummaryBox;
            DayCheckBoxes = dayCheckBoxes;
            TxtScheduleHour = txtScheduleHour;
            TxtScheduleMinute = txtScheduleMinute;
            this.cmbSysreportLevel = cmbSysreportLevel;
            this.txtFtpPath = txtFtpPath;
            this.txtFtpUsername = txtFtpUsername;
            this.txtFtpPassword = txtFtpPassword;
            TxtMirageUsername = txtMirageUsername;
            TxtMiragePassword = txtMiragePassword;
            this.txtCustomerName = txtCustomerName;
            this.txtDbFilePath = txtDbFilePath;
            this.chkScheduleAutoSysreport = chkScheduleAutoSysreport;
        }

        public List<CheckBox> DayCheckBoxes { get; private set; }
        public TextBox TxtScheduleHour { get; private set; }
        public TextBox TxtScheduleMinute { get; private set; }
        public TextBox TxtMirageUsername { get; private set; }
        public PasswordBox TxtMiragePassword { get; private set; }

        /// <summary>
        /// The scheduled days, Monday = 0.
        /// </summary>
        public IEnumerable<DayOfWeek> ScheduledDays
        {
            get
            {
                return Enumerable.Range(0, DayCheckBoxes.Count).Where(i => DayCheckBoxes[i].IsChecked == true)
                                 .Select(i => (DayOfWeek)((i + 1) % 7));
            }
        }

        /// <summary>
        /// The CLI arguments that collect this management server's sysreport of the chosen level to
        /// the customer's folder on the FTP site.
        /// </summary>
        public string GetSysreportCommandArguments()
        {
            string ftpPath = SysreportComposerLogicUtils.CreateFtpPathWithCustomerName(txtFtpPath.Text,
                Properties.Settings.Default.FTPFolder, txtCustomerName.Text);
            return string.Format("localhost -c \"collectServerSysreport {0} {1} {2} {3} {4} {5}\"",
                SysreportComposerLogicUtils.ManagementServerId, (int)SysreportComposerUtils.ExtractSysreportLevel(cmbSysreportLevel),
                1, ftpPath, txtFtpUsername.Text, txtFtpPassword.Text);
        }

        /// <summary>
        /// Writes what the wizard will do into the summary box.
        /// </summary>
        public void UpdateSummary()
        {
            var summary = new StringBuilder();
            summary.AppendLine("Customer name: " + txtCustomerName.Text);
            summary.AppendLine("Sysreport level: " + SysreportComposerUtils.ExtractSysreportLevel(cmbSysreportLevel));
            summary.AppendLine("Mirage service user: " + TxtMirageUsername.Text);
            summary.AppendLine("FTP destination: " + SysreportComposerLogicUtils.CreateFtpPathWithCustomerName(txtFtpPath.Text,
                Properties.Settings.Default.FTPFolder, txtCustomerName.Text) + " (user " + txtFtpUsername.Text + ")");
            summary.AppendLine("Database backup folder: " + txtDbFilePath.Text);
            summary.AppendLine(chkScheduleAutoSysreport.IsChecked == false
                ? "Automatic sysreport: not scheduled"
                : string.Format("Automatic sysreport: {0} at {1}:{2}", string.Join(", ", ScheduledDays),
                                TxtScheduleHour.Text, TxtScheduleMinute.Text));
            txtSummaryBox.Text = summary.ToString();
        }
    }
}

using System;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SysreportComposer
{
    /// <summary>
    /// Helpers the wizard window and the validator share: reading the current step and test from
    /// the tab control, fixing the schedule time, and finding the Mirage service's account.
    /// </summary>
    public static class SysreportComposerUtils
    {
        /// <summary>
        /// The test backup's file name, appended to the folder the user gives.
        /// </summary>
        public const string dbBackupFileName = "\\SysreportComposerTestBackup.bak";
        public static readonly Color alertColor = Colors.Red;
        public static readonly Duration alertDuration = new Duration(TimeSpan.FromMilliseconds(400));

        /// <summary>
        /// The tabs are in the order of SysreportComposerSteps; any other position is UnknownStep.
        /// </summary>
        public static SysreportComposerSteps GetCurrentStep(TabControl parentContainer)
        {
            int index = parentContainer.SelectedIndex;
            return index >= 0 && index < (int)SysreportComposerSteps.UnknownStep
                ? (SysreportComposerSteps)index
                : SysreportComposerSteps.UnknownStep;
        }

        /// <summary>
        /// The test of the current step; Introduction and Agreement have none.
        /// </summary>
        public static SysreportComposerTesterType GetCurrentTest(TabControl parentContainer)
        {
            switch (GetCurrentStep(parentContainer))
            {
                case SysreportComposerSteps.BasicSettings:
                    return SysreportComposerTesterType.Basic;
                case SysreportComposerSteps.FTPSettings:
                    return SysreportComposerTesterType.Ftp;
                case SysreportComposerSteps.DatabaseSettings:
                    return SysreportComposerTesterType.Db;
                case SysreportComposerSteps.Scheduling:
                    return SysreportComposerTesterType.Schedule;
                case SysreportComposerSteps.Summary:
                    return SysreportComposerTesterType.Collect;
                default:
                    return SysreportComposerTesterType.None;
            }
        }

        /// <summary>
        /// Every test but the collection runs by itself when Next is pressed; collecting a
        /// sysreport is started only by its own button.
        /// </summary>
        public static bool IsAutoRunningTest(SysreportComposerTesterType testerType)
        {
            return testerType != SysreportComposerTesterType.Collect && testerType != SysreportComposerTesterType.None;
        }

        /// <summary>
        /// The level named by the chosen item's Tag ("Full", "Medium" or "Logs"); Full when none is
        /// chosen.
        /// </summary>
        public static SysrpeortComposerSysreportType ExtractSysreportLevel(ComboBox cmbSysreportLevel)
        {
            var item = cmbSysreportLevel.SelectedItem as FrameworkElement;
            return item == null
                ? SysrpeortComposerSysreportType.Full
                : (SysrpeortComposerSysreportType)Enum.Parse(typeof(SysrpeortComposerSysreportType), (string)item.Tag);
        }

        public static void FixHourValue(TextBox txtHour)
        {
            FixTimeValue(txtHour, 23);
        }

        public static void FixMinuteValue(TextBox txtMinute)
        {
            FixTimeValue(txtMinute, 59);
        }

        /// <summary>
        /// A number out of range is brought to the nearest bound and written with two digits, so
        /// "7" becomes "07" and "75" minutes "59". Text that is no number is left for the validator.
        /// </summary>
        private static void FixTimeValue(TextBox txtTime, int max)
        {
            int value;
            if (int.TryParse(txtTime.Text, out value))
            {
                txtTime.Text = Math.Max(0, Math.Min(max, value)).ToString("00");
            }
        }

        public static string TrimTrailingBackslash(string path)
        {
            return path.TrimEnd('\\');
        }

        /// <summary>
        /// Fills in the account of the Windows service whose program lies in the management server
        /// directory. When there is none, the explanation is hidden and the error label shown.
        /// </summary>
        public static void SetMirageServiceUsername(TextBox txtMirageUsername, TextBlock txtExplanation, Label lblError)
        {
            try
            {
                var searcher = new ManagementObjectSearcher("SELECT StartName, PathName FROM Win32_Service");
                var service = searcher.Get().Cast<ManagementObject>().FirstOrDefault(s =>
                    ((string)s["PathName"] ?? "").IndexOf(Properties.Settings.Default.MiragePath, StringComparison.OrdinalIgnoreCase) >= 0);
                if (service != null)
                {
                    txtMirageUsername.Text = (string)service["StartName"];
                    lblError.Visibility = Visibility.Hidden;
                    return;
                }
            }
            catch (Exception)
            {
            }
            txtExplanation.Visibility = Visibility.Hidden;
            lblError.Visibility = Visibility.Visible;
        }
    }
}

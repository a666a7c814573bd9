using System;
using System.Windows.Forms;

namespace Ralsalia.Desktop.Notification {
    /// <summary>
    /// A class which is used to handle the snooze messages, which are sent from the notify
    /// menu.
    /// </summary>
    public class SnoozeHandler {
        /// <summary>
        /// Sends a snooze message which to snooze after the input wanted minutes.
        /// </summary>
        private static void Snooze(int minutes) {
            // The minutes are converted to milliseconds, so 30 gives 1,800,000. An int overflows
            // above about 35,791 minutes.
            T.Self.GetTellerLogic().Snooze(minutes * 60 * 1000, T.Self.GetUserName());
        }

        /// <summary>
        /// Reads the value of the configuration task and in according to it, send
        /// the snooze message which to snooze head of the general menu snooze time.
        /// </summary>
        public static void OnShortSnooze(object sender, EventArgs e) {
            // A config value that is not a number throws FormatException from int.Parse inside
            // this menu handler.
            Snooze(SnoozeStrings.GetSnoozeMinutes("shortSnoozeInMinutes"));
        }

        /// <summary>
        /// Reads the value of the configuration task and in according to it, send
        /// the snooze message which to snooze head of the medium menu snooze time.
        /// </summary>
        public static void OnMediumSnooze(object sender, EventArgs e) {
            Snooze(SnoozeStrings.GetSnoozeMinutes("mediumSnoozeInMinutes"));
        }

        /// <summary>
        /// Reads the value of the configuration task and in according to it, send
        /// the snooze message which to snooze head of the special menu snooze time.
        /// </summary>
        public static void OnLongSnooze(object sender, EventArgs e) {
            Snooze(SnoozeStrings.GetSnoozeMinutes("longSnoozeInMinutes"));
        }
    }
}

using System.Linq;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Notification {
    /// <summary>
    /// A set of methods which are used to get strings of the snooze values.
    /// </summary>
    public class SnoozeStrings {
        /// <summary>
        /// int.Parse throws on a missing or non-numeric value; there is no default for these keys.
        /// </summary>
        public static int GetSnoozeMinutes(string snoozeType) {
            string num = RealConfiguration.GetConfigString(snoozeType);
            return int.Parse(num);
        }

        /// <summary>
        /// Returns the snooze value which is saved in the configuration.
        /// </summary>
        /// <returns>The short snooze value which as saved in the configuration</returns>
        public static string GetShortSnoozeString() {
            int minutes = GetSnoozeMinutes("shortSnoozeInMinutes");
            return GetHumanReadableMinutesString(minutes);
        }

        /// <summary>
        /// Returns the snooze value which is saved in the configuration.
        /// </summary>
        /// <returns>The medium snooze value which as saved in the configuration</returns>
        public static string GetMediumSnoozeString() {
            int minutes = GetSnoozeMinutes("mediumSnoozeInMinutes");
            return GetHumanReadableMinutesString(minutes);
        }

        /// <summary>
        /// Returns the snooze value which is saved in the configuration.
        /// </summary>
        /// <returns>The long snooze value which as saved in the configuration</returns>
        public static string GetLongSnoozeString() {
            int minutes = GetSnoozeMinutes("longSnoozeInMinutes");
            return GetHumanReadableMinutesString(minutes);
        }

        /// <summary>
        /// Return the appropriate string for the snooze value.
        /// </summary>
        /// <param name="minutes">The snooze value</param>
        /// <returns>A string that represents the snooze value from our perspective</returns>
        public static string GetHumanReadableMinutesString(long minutes) {
            // Zero and negative values are also shown as one minute.
            if (minutes <= 1) {
                return NotifyResources.OneMinute;
            }
            if (minutes <= 59) {
                return string.Format(NotifyResources.MinutesFormat, minutes);
            }
            if (minutes == 60) {
                return NotifyResources.OneHour;
            }
            // Integer division truncates, so 90 minutes shows as one hour and 150 shows as 2
            // hours.
            long hours = (minutes / 60);
            if (hours <= 1) {
                return NotifyResources.OneHour;
            }
            if (hours <= 23) {
                return string.Format(NotifyResources.HoursFormat, hours);
            }
            // Days truncate too: 2,880 minutes is 48 hours, or 2 days, and 47 hours is shown as
            // one day.
            long days = (hours / 24);
            if (days == 1) {
                return NotifyResources.OneDay;
            }
            return string.Format(NotifyResources.DaysFormat, days);
        }
    }
}

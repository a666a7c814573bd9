using System;
using System.Globalization;

namespace Ralsalia.Server.Common.Management.Server.Server.Reports
{
    /// <summary>
    /// Times written into the HTML reports. The creation times are UTC.
    /// </summary>
    public static class ReportHtmlUtils
    {
        /// <summary>
        /// The time in the server's zone, followed by that zone's offset from UTC.
        /// </summary>
        public static string GetTimeWithZoneString(DateTime utcTime)
        {
            var local = DateTime.SpecifyKind(utcTime, DateTimeKind.Utc).ToLocalTime();
            var offset = TimeZone.CurrentTimeZone.GetUtcOffset(local);
            return string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} (UTC{1}{2:hh\\:mm})",
                                 local, offset < TimeSpan.Zero ? "-" : "+", offset.Duration());
        }

        /// <summary>
        /// A script that writes the time in the reader's own zone when the report is opened.
        /// </summary>
        public static string GetTimeJavaScriptString(DateTime utcTime)
        {
            return string.Format(CultureInfo.InvariantCulture,
                                 "<script type='text/javascript'>document.write(new Date(Date.UTC({0}, {1}, {2}, {3}, {4}, {5})).toLocaleString());</script>",
                                 utcTime.Year, utcTime.Month - 1, utcTime.Day, utcTime.Hour, utcTime.Minute, utcTime.Second);
        }
    }
}

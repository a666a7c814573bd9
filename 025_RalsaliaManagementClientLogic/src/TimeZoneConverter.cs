using System;

namespace Management.Wpf
{
    /// <summary>
    /// The time zone in which the windows show a CVD's snapshot times.
    /// </summary>
    public static class TimeZoneConverter
    {
        public static TimeZoneInfo TimeZoneInfo { get; set; }
    }
}

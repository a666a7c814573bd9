using System;

namespace Ralsalia.Common.Time
{
    /// <summary>
    /// The text form of a set of week days is the DaysOfWeek flags written out, such as
    /// "Mon, Wed"; the byte form is the flags' value.
    /// </summary>
    public static class DaysOfWeekUtility
    {
        public static string ToDaysOfWeekString(byte daysOfWeek)
        {
            return ((DaysOfWeek)daysOfWeek).ToString();
        }

        /// <summary>
        /// True when the text names at least one day and nothing else.
        /// </summary>
        public static bool IsValidDaysOfWeek(string daysOfWeek)
        {
            DaysOfWeek days;
            return Enum.TryParse(daysOfWeek, out days) && days != 0 && (days & ~DaysOfWeek.All) == 0;
        }

        public static DaysOfWeek DaysOfWeekFromString(string daysOfWeek)
        {
            return (DaysOfWeek)Enum.Parse(typeof(DaysOfWeek), daysOfWeek);
        }
    }
}

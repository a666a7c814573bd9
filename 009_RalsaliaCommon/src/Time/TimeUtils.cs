/*
 * Converts between DateTime and the Win32 FILETIME struct by packing its two 32-bit halves into
 * one 64-bit tick value. It also checks that a DateTime is UTC, and parses and formats time-of-day
 * strings.
 */
namespace Ralsalia.Common.Time
{
    using System;
    using System.Globalization;
    using System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// This class implements possible osts that relate to maniuplating TimeSpan and DateTime.
    /// </summary>
    public static class TimeUtils
    {
        public static void ValidateUtc(DateTime universalTime)
        {
            // Local and Unspecified both throw, so callers must set the kind explicitly rather
            // than rely on the default.
            if (universalTime.Kind != DateTimeKind.Utc)
                throw new InvalidOperationException(string.Format("DateTime argument kind is {0}, and not not {1}", universalTime.Kind, DateTimeKind.Utc));
        }

        public static FILETIME DateTimeToFileTime(DateTime dateTime)
        {
            // DateTime.ToFileTime treats a non-UTC value as local time, while FileTimeToDateTime
            // returns local time via FromFileTime, so a round trip yields a Local-kind value.
            return UlongToFileTime((ulong)dateTime.ToFileTime());
        }

        public static DateTime FileTimeToDateTime(FILETIME fileTime)
        {
            long fileTimeAsLong = (long)FileTimeToUlong(fileTime);
            return DateTime.FromFileTime(fileTimeAsLong);
        }

        public static ulong FileTimeToUlong(FILETIME fileTime)
        {
            // The low half goes through uint so its sign bit is not extended; a low value of -1
            // becomes 0xFFFFFFFF instead of setting all 64 bits, which would overwrite the high
            // half.
            return (ulong)fileTime.dwHighDateTime << 32 | (uint)fileTime.dwLowDateTime;
        }

        public static FILETIME UlongToFileTime(ulong fileTimeAsULong)
        {
            // Reverse of FileTimeToUlong: a low half of 2^31 or more wraps to a negative int, and
            // FileTimeToUlong's uint cast undoes the wrap.
            return new FILETIME() { dwHighDateTime = (int)(fileTimeAsULong >> 32), dwLowDateTime = (int)(fileTimeAsULong & 0xFFFFFFFF) };
        }

        public static bool IsValidTimeString(string time)
        {
            DateTime dummy;
            // TryParse uses the current culture, while ToDateTime parses with the invariant
            // culture, so a string accepted here can still fail or parse differently there.
            if (!DateTime.TryParse(time, out dummy))
            {
                return false;
            }

            return true;
        }

        public static DateTime? ToDateTime(string time)
        {
            DateTime parsedTime = DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);

            // Only hour and minute are kept, and the date, seconds and kind are dropped, so
            // "14:35:20" becomes MinimumSqlDate plus 14 h 35 min. The result is never null; bad
            // input throws from Parse.
            return Constants.MinimumSqlDate.AddHours(parsedTime.Hour).AddMinutes(parsedTime.Minute);
        }

        public static string ToShortTimeString(DateTime? time)
        {
            if (!time.HasValue)
                return null;
            
            // Twelve-hour format with an invariant AM/PM marker, so 14:05 becomes "2:05 PM" and
            // 09:30 becomes "9:30 AM".
            return time.Value.ToString("h:mm tt", CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Converts archive times from UTC into a container's time zone. GetTimeZone chooses the zone from
 * ContainerCharacteristics.TimeZoneId. It falls back to the machine's local zone when the
 * characteristics are null or the id is empty or unknown. FixTimes then rewrites each archive's
 * ArchiveTime in place with that zone.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    public static class TimeZoneUtil
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(TimeZoneUtil));

        public static void FixTimes(IList<ExtendedArchiveInfo> archives, TimeZoneInfo timeZone)
        {
            // The list is changed in place, so a second call shifts the times again; for example,
            // 12:00 in UTC+2 becomes 14:00, then 16:00.
            foreach (ExtendedArchiveInfo info in archives)
            {
                info.ArchiveTime = ConvertTimeFromUtc(info.ArchiveTime, timeZone);
            }
        }

        public static DateTime ConvertTimeFromUtc(DateTime time, TimeZoneInfo timeZone)
        {
            // TimeZoneInfo.ConvertTimeFromUtc throws ArgumentException when the time's Kind is
            // Local.
            return TimeZoneInfo.ConvertTimeFromUtc(time, timeZone);
        }

        public static TimeZoneInfo GetTimeZone(ContainerCharacteristics containerCharacteristics)
        {
            if (containerCharacteristics == null)
            {
                return TimeZoneInfo.Local;
            }

            string timeZoneId = containerCharacteristics.TimeZoneId;

            try
            {
                // A missing id is logged at trace level only and quietly falls back to the local
                // zone.
                if (String.IsNullOrEmpty(timeZoneId))
                {
                    logger.TraceFormat("Missing TimeZoneId for container {0}. Using local.", containerCharacteristics.MachineName);
                    return TimeZoneInfo.Local;
                }

                return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (TimeZoneNotFoundException)
            {
                logger.TraceFormat("Error converting timezone - unknown timezone ID {0}", timeZoneId);
                return TimeZoneInfo.Local;
            }
        }
    }
}

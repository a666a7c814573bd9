/*
 * Converts a time to UTC by treating its value as local time whatever its Kind, so 12:00 on a
 * UTC+2 machine gives 10:00 UTC.
 */
using Management.ClientCommon;
using System;

namespace Ralsalia.Management.ClientLogic
{
    public class TimeZoneManager : ITimeZoneManager
    {
        public DateTime ConvertLocalTimeToUTC(DateTime localTime)
        {
            return DateTime.SpecifyKind(localTime, DateTimeKind.Local).ToUniversalTime();
        }
    }
}

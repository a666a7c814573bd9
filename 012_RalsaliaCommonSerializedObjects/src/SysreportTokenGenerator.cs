namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// A sysreport token names the collection a server asked for: the work task id sits in the
    /// upper 32 bits and the SysreportType in the lowest byte.
    /// </summary>
    public static class SysreportTokenGenerator
    {
        public static SysreportType GetSysReportType(long token)
        {
            return (SysreportType)(token & 0xFF);
        }

        public static long GetWorkTaskId(long token)
        {
            return token >> 32;
        }
    }
}

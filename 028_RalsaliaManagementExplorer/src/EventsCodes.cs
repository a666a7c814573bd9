using Ralsalia.Common.Events;

namespace Ralsalia.Management.Explorer
{
    /// <summary>
    /// The event codes of the explorer's faults, by the names its calls use.
    /// </summary>
    public static class EventsCodes
    {
        public static class MajorCode
        {
            public const long WebServer = (long)ServerEventMajorCode.LIST_USER_CVDS_FAILED;
            public const long EfsBrowse = (long)ServerEventMajorCode.EfsBrowse;
            public const long WebDownload = (long)ServerEventMajorCode.WebDownload;
            public const long Unknown = (long)ServerEventMajorCode.NONE;
        }

        public static class MinorCode
        {
            public static class Web
            {
                public const long NoCVDsFound = (long)ServerEventMinorCode.NO_CVD;
                public const long ReadingFromRemoteServer = (long)ServerEventMinorCode.VOLUME_ACCESS_FAILED;
                public const long FileNotFound = (long)ServerEventMinorCode.PATH_NOT_FOUND;
                public const long NoFilesSelected = (long)ServerEventMinorCode.PATH_NOT_FOUND;
                public const long Other = (long)ServerEventMinorCode.INTERNAL_ERROR;
            }

            public static class Unknown
            {
                public const long WebConsoleDisabled = (long)ServerEventMinorCode.WEB_ACCESS_IS_NOT_ALLOWED;
                public const long LoginFailed = (long)ServerEventMinorCode.USER_NOT_AUTHENTICATED;
            }
        }
    }
}

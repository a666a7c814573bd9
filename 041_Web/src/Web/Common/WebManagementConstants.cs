/*
 * Shared string keys, cookie names, route names, limits and a date format that web code uses to
 * name view data, session and cookie entries, headers and routes. Most are compile-time constants;
 * two are static fields.
 */
namespace Web.Common
{
    public static class WebManagementConstants
    {
        #region Constants

        public const string GeneralMessage = "GeneralMessage";
        /// <summary>
        /// A static field rather than a const, so it is read at run time and can be reassigned,
        /// unlike the constants around it.
        /// </summary>
        public static string GeneralSubMessage = "GeneralSubMessage";
        public const string SessionTokenKey = "WebManagementSessionToken";
        /// <summary>
        /// RealWebEnv.GetCookie always reads the cookie with this name, whatever cookie name its
        /// caller passes.
        /// </summary>
        public const string UserNameCookie = "userName";
        public const string UserPermissions = "UserPermissions";
        /// <summary>
        /// Has the same text as RealWebEnv's private UserDataKey, under which the logged-in user's
        /// data is kept in session state.
        /// </summary>
        public const string UserData = "UserData";
        public const string UserNameInnerCookieKey = "uname";

        public const string LoginReturnUrl = "WebManagementLoginReturnUrl";
        public const string ActionHeaderKey = "ActionCode";
        public const string LoginActionHeaderValue = "Login";
        /// <summary>
        /// The status code held as a string, not a number.
        /// </summary>
        public const string NotAuthorizedJsonMessage = "401";

        /// <summary>
        /// Both values name routes; the plain one matches LoginActionHeaderValue, while JSON
        /// callers get a separate route.
        /// </summary>
        public const string UnauthorizedRouteName = "Login";
        public const string UnauthorizedJsonRouteName = "NotAuthorizedJson";

        public const string DashboardViewNumPending = "DashboardViewNumPending";
        public const string DashboardViewNumOnline = "DashboardViewNumOnline";
        public const string DashboardViewNumAssigned = "DashboardViewNumAssigned";
        public const string DashboardViewNumLicenses = "DashboardViewNumLicenses";
        public const string DashboardViewNumTotal = "DashboardViewNumTotal";
        public const string DashboardViewNumRunningTasks = "DashboardViewNumRunningTasks";
        public const string DashboardViewTotalServers = "DashboardTotalServers";
        public const string DashboardViewServersUp = "DashboardServersUp";
        public const string DevicesInfo = "DevicesInfo";
        public const string DashboardViewNumCentralizedDevices = "DashboardViewNumCentralizedDevices";
        public const string DashboardViewCentralizedDevicesPrecentage = "DashboardViewCentralizedDevicesPrecentage";

        public const string DeviceId = "DeviceId";

        public const string CvdId = "CvdId";
        public const string CvdSnapshots = "CvdSnapshotsInfo";

        /// <summary>
        /// Both limits are 100 entries.
        /// </summary>
        public const int DashboardPendingListMaxEntires = 100;
        public const int SearchListMaxEntries = 100;

        public const string ErrorViewMajor = "ErrorViewMajor";
        public const string ErrorViewMinor = "ErrorViewMinor";
        public const string ExceptionMessage = "ExceptionMessage";
        public const string InnerExceptionMessage = "InnerExceptionMessage";
        public const string ExceptionType = "ExceptionType";
        public const string ErrorViewStackTrace = "ErrorViewStackTrace";

        public const string PolicyInfoList = "PolicyInfoList";
        public const string VolumeInfoList = "VolumeInfoList";
        public const string RequestedUrl = "RequestedUrl";
        public const string CentralizedCvds = "CentralizedCvds";
        public const string BaseImages = "BaseImages";
        public const string UserInfo = "UserInfo";
        public const string JsonData = "JsonData";


        public const string InfoTitle          = "InfoTitle";
        public const string InfoTitleStr       = "InfoTitleStr";
        public const string InfoType           = "InfoType";
        public const string InfoDesc           = "InfoDesc";
        public const string InfoException      = "InfoException";
        public const string InfoSeverity       = "InfoSeverity";
        public const string InfoStartTime      = "InfoStartTime";
        public const string InfoEndTime        = "InfoEndTime";
        public const string InfoCounter        = "InfoCounter";
        public const string InfoOperation      = "InfoOperation";
        /// <summary>
        /// Also a static field instead of a const, like GeneralSubMessage.
        /// </summary>
        public static string InfoDataTransferred = "InfoDataTransferred";
        public const string InfoUserName       = "InfoUserName";
        public const string InfoName           = "InfoName";
        public const string InfoVersion        = "InfoVersion";
        public const string InfoDuration       = "InfoDuration";
        public const string InfoStatus         = "InfoStatus";
        public const string InfoBI             = "InfoBI";
        public const string InfoLayers         = "InfoLayers";
        public const string InfoSize           = "InfoSize";
        public const string InfoDrives         = "InfoDrives";
        public const string InfoTotlaSize      = "InfoTotlaSize";
        public const string InfoTotalFileCount = "InfoTotalFileCount";
        public const string InfoTransferDuration = "InfoTransferDuration";
        public const string InfoSavingPercentage = "InfoSavingPercentage";
        public const string InfoOsVersion      = "InfoOsVersion";
        public const string InfoVendorName     = "InfoVendorName";
        public const string InfoObsolete       = "InfoObsolete";
        public const string InfoDescription    = "InfoDescription";

        public const string ReturnUrl = "ReturnUrl";

        /// <summary>
        /// Custom .NET format with a literal T and millisecond precision; the trailing Z is copied
        /// as literal text, so the string marks UTC only when the DateTime given is already in UTC.
        /// </summary>
        public const string IsoDateTimeFormat = @"yyyy-MM-dd\THH:mm:ss.fffZ";

        public const string SspLastLayerGroup = "last_ssp_layergoup";
        #endregion
    }
}

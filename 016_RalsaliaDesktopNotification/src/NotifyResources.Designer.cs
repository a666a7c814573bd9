namespace Ralsalia.Desktop.Notification
{
    /// <summary>
    /// Strongly typed access to the tray's texts, icons and images (NotifyResources.resx).
    /// </summary>
    public class NotifyResources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("Ralsalia.Desktop.Notification.NotifyResources", typeof(NotifyResources).Assembly);
                }

                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture { get; set; }

        public static string ActivateWebAccess { get { return ResourceManager.GetString("ActivateWebAccess", Culture); } }
        public static string ActualBaseImageLabel { get { return ResourceManager.GetString("ActualBaseImageLabel", Culture); } }
        public static string ActualLayerLabel { get { return ResourceManager.GetString("ActualLayerLabel", Culture); } }
        public static string Authenticating { get { return ResourceManager.GetString("Authenticating", Culture); } }
        public static string AuthenticationSuccessful { get { return ResourceManager.GetString("AuthenticationSuccessful", Culture); } }
        public static string BackingUp { get { return ResourceManager.GetString("BackingUp", Culture); } }
        public static string BootBlockMessage { get { return ResourceManager.GetString("BootBlockMessage", Culture); } }
        public static string COMSurrogateFriendlyName { get { return ResourceManager.GetString("COMSurrogateFriendlyName", Culture); } }
        public static string CancelFileRestoreMessage { get { return ResourceManager.GetString("CancelFileRestoreMessage", Culture); } }
        public static string CantOpenWebAccessUrlMessage { get { return ResourceManager.GetString("CantOpenWebAccessUrlMessage", Culture); } }
        public static string CantStartToolFormat { get { return ResourceManager.GetString("CantStartToolFormat", Culture); } }
        public static string Close { get { return ResourceManager.GetString("Close", Culture); } }
        public static string CompletingSystemUpdateFormat { get { return ResourceManager.GetString("CompletingSystemUpdateFormat", Culture); } }
        public static string ConnectionStatusLabel { get { return ResourceManager.GetString("ConnectionStatusLabel", Culture); } }
        public static string CreateNewCvd { get { return ResourceManager.GetString("CreateNewCvd", Culture); } }
        public static string CreationTime { get { return ResourceManager.GetString("CreationTime", Culture); } }
        public static string CredentialsTitleFormat { get { return ResourceManager.GetString("CredentialsTitleFormat", Culture); } }
        public static string CurrentActionLabel { get { return ResourceManager.GetString("CurrentActionLabel", Culture); } }
        public static string Dash { get { return ResourceManager.GetString("Dash", Culture); } }
        public static string DataLabel { get { return ResourceManager.GetString("DataLabel", Culture); } }
        public static string DataProgressFormat { get { return ResourceManager.GetString("DataProgressFormat", Culture); } }
        public static string DataProtection { get { return ResourceManager.GetString("DataProtection", Culture); } }
        public static string DaysFormat { get { return ResourceManager.GetString("DaysFormat", Culture); } }
        public static string DesktopStateWithProgressFormat { get { return ResourceManager.GetString("DesktopStateWithProgressFormat", Culture); } }
        public static string DownloadingArchivesMessages { get { return ResourceManager.GetString("DownloadingArchivesMessages", Culture); } }
        public static string EmptyRecycleBinMessage { get { return ResourceManager.GetString("EmptyRecycleBinMessage", Culture); } }
        public static string FileProgressFormat { get { return ResourceManager.GetString("FileProgressFormat", Culture); } }
        public static string FileRestoreCompletedMessage { get { return ResourceManager.GetString("FileRestoreCompletedMessage", Culture); } }
        public static string FileRestoreDataProgressMessage { get { return ResourceManager.GetString("FileRestoreDataProgressMessage", Culture); } }
        public static string FileRestoreDownloadingMessage { get { return ResourceManager.GetString("FileRestoreDownloadingMessage", Culture); } }
        public static string FileRestoreFileProgressMessage { get { return ResourceManager.GetString("FileRestoreFileProgressMessage", Culture); } }
        public static string FileRestoreProgressLabel { get { return ResourceManager.GetString("FileRestoreProgressLabel", Culture); } }
        public static string FileRestoreTitleFormat { get { return ResourceManager.GetString("FileRestoreTitleFormat", Culture); } }
        public static string FileStreamingProgressFormat { get { return ResourceManager.GetString("FileStreamingProgressFormat", Culture); } }
        public static string FilesLabel { get { return ResourceManager.GetString("FilesLabel", Culture); } }
        public static string FirstBackupInProgressMessage { get { return ResourceManager.GetString("FirstBackupInProgressMessage", Culture); } }
        public static string FreeApplication { get { return ResourceManager.GetString("FreeApplication", Culture); } }
        public static string GenerateFullReport { get { return ResourceManager.GetString("GenerateFullReport", Culture); } }
        public static string GenerateLogsReport { get { return ResourceManager.GetString("GenerateLogsReport", Culture); } }
        public static string GenerateMediumReport { get { return ResourceManager.GetString("GenerateMediumReport", Culture); } }
        public static string HostNameLabel { get { return ResourceManager.GetString("HostNameLabel", Culture); } }
        public static string HoursFormat { get { return ResourceManager.GetString("HoursFormat", Culture); } }
        public static string LastBackupCompletionFormat { get { return ResourceManager.GetString("LastBackupCompletionFormat", Culture); } }
        public static string LastUploadTimeLabel { get { return ResourceManager.GetString("LastUploadTimeLabel", Culture); } }
        public static string LocationExternal { get { return ResourceManager.GetString("LocationExternal", Culture); } }
        public static string Logging { get { return ResourceManager.GetString("Logging", Culture); } }
        public static string LoginMenu { get { return ResourceManager.GetString("LoginMenu", Culture); } }
        public static string LoginSuccessfully { get { return ResourceManager.GetString("LoginSuccessfully", Culture); } }
        public static string LoginTitleFormat { get { return ResourceManager.GetString("LoginTitleFormat", Culture); } }
        public static string MinutesFormat { get { return ResourceManager.GetString("MinutesFormat", Culture); } }
        public static string MoveOperationFailedMessage { get { return ResourceManager.GetString("MoveOperationFailedMessage", Culture); } }
        public static string NoArchivesAvailableMessage { get { return ResourceManager.GetString("NoArchivesAvailableMessage", Culture); } }
        public static string NoBackupAvailableYet { get { return ResourceManager.GetString("NoBackupAvailableYet", Culture); } }
        public static string NoMoreStreamedFiles { get { return ResourceManager.GetString("NoMoreStreamedFiles", Culture); } }
        public static string NonBrandedProductName { get { return ResourceManager.GetString("NonBrandedProductName", Culture); } }
        public static string NotAvailable { get { return ResourceManager.GetString("NotAvailable", Culture); } }
        public static string NotEnoughDiskSpaceMessageFormat { get { return ResourceManager.GetString("NotEnoughDiskSpaceMessageFormat", Culture); } }
        public static string NotEnoughDiskSpaceWithSizeMessageFormat { get { return ResourceManager.GetString("NotEnoughDiskSpaceWithSizeMessageFormat", Culture); } }
        public static string OnDemandStreamingInProgressMessage { get { return ResourceManager.GetString("OnDemandStreamingInProgressMessage", Culture); } }
        public static string OneDay { get { return ResourceManager.GetString("OneDay", Culture); } }
        public static string OneHour { get { return ResourceManager.GetString("OneHour", Culture); } }
        public static string OneMinute { get { return ResourceManager.GetString("OneMinute", Culture); } }
        public static string OperationCanceledByUserMessage { get { return ResourceManager.GetString("OperationCanceledByUserMessage", Culture); } }
        public static string PleaseConnectForBackupMessage { get { return ResourceManager.GetString("PleaseConnectForBackupMessage", Culture); } }
        public static string PrivacyMessage { get { return ResourceManager.GetString("PrivacyMessage", Culture); } }
        public static string ProductName { get { return ResourceManager.GetString("ProductName", Culture); } }
        public static string Ready { get { return ResourceManager.GetString("Ready", Culture); } }
        public static string RecycleBinFileCountMessage { get { return ResourceManager.GetString("RecycleBinFileCountMessage", Culture); } }
        public static string RecycleBinInitializingMessage { get { return ResourceManager.GetString("RecycleBinInitializingMessage", Culture); } }
        public static string RecycleBinTitleFormat { get { return ResourceManager.GetString("RecycleBinTitleFormat", Culture); } }
        public static string RecycleBinViewArchivedFilesTitleFormat { get { return ResourceManager.GetString("RecycleBinViewArchivedFilesTitleFormat", Culture); } }
        public static string RestartCountdownFormat { get { return ResourceManager.GetString("RestartCountdownFormat", Culture); } }
        public static string RestartLater { get { return ResourceManager.GetString("RestartLater", Culture); } }
        public static string RestartNow { get { return ResourceManager.GetString("RestartNow", Culture); } }
        public static string Restore { get { return ResourceManager.GetString("Restore", Culture); } }
        public static string Retry { get { return ResourceManager.GetString("Retry", Culture); } }
        public static string SelectFolderToViewArchiveFiles { get { return ResourceManager.GetString("SelectFolderToViewArchiveFiles", Culture); } }
        public static string ServerAddressLabel { get { return ResourceManager.GetString("ServerAddressLabel", Culture); } }
        public static string ServerAddressWithEdgeFormat { get { return ResourceManager.GetString("ServerAddressWithEdgeFormat", Culture); } }
        public static string ServiceIsDownMessage { get { return ResourceManager.GetString("ServiceIsDownMessage", Culture); } }
        public static string ShowStatus { get { return ResourceManager.GetString("ShowStatus", Culture); } }
        public static string ShowStreamingStatus { get { return ResourceManager.GetString("ShowStreamingStatus", Culture); } }
        public static string ShowWebAccess { get { return ResourceManager.GetString("ShowWebAccess", Culture); } }
        public static string SizeInKbFormat { get { return ResourceManager.GetString("SizeInKbFormat", Culture); } }
        public static string Snooze { get { return ResourceManager.GetString("Snooze", Culture); } }
        public static string SnoozeButtonFormat { get { return ResourceManager.GetString("SnoozeButtonFormat", Culture); } }
        public static string StreamingStatusAdvancedApplication { get { return ResourceManager.GetString("StreamingStatusAdvancedApplication", Culture); } }
        public static string StreamingStatusAdvancedProgress { get { return ResourceManager.GetString("StreamingStatusAdvancedProgress", Culture); } }
        public static string StreamingStatusAdvancedRequestedPath { get { return ResourceManager.GetString("StreamingStatusAdvancedRequestedPath", Culture); } }
        public static string StreamingStatusAdvancedView { get { return ResourceManager.GetString("StreamingStatusAdvancedView", Culture); } }
        public static string StreamingStatusTitleFormat { get { return ResourceManager.GetString("StreamingStatusTitleFormat", Culture); } }
        public static string SyncNow { get { return ResourceManager.GetString("SyncNow", Culture); } }
        public static string Tools { get { return ResourceManager.GetString("Tools", Culture); } }
        public static string UnknownFriendlyName { get { return ResourceManager.GetString("UnknownFriendlyName", Culture); } }
        public static string UnknownShellErrorMessage { get { return ResourceManager.GetString("UnknownShellErrorMessage", Culture); } }
        public static string VersionLabel { get { return ResourceManager.GetString("VersionLabel", Culture); } }
        public static string WebAccessCredentialsTitleFormat { get { return ResourceManager.GetString("WebAccessCredentialsTitleFormat", Culture); } }

        public static global::System.Drawing.Icon ExpandIcon { get { return (global::System.Drawing.Icon)ResourceManager.GetObject("ExpandIcon", Culture); } }
        public static global::System.Drawing.Icon RecycleIcon { get { return (global::System.Drawing.Icon)ResourceManager.GetObject("RecycleIcon", Culture); } }
        public static global::System.Drawing.Icon RestoreIcon { get { return (global::System.Drawing.Icon)ResourceManager.GetObject("RestoreIcon", Culture); } }
        public static global::System.Drawing.Icon TrustPointConnectedIcon { get { return (global::System.Drawing.Icon)ResourceManager.GetObject("TrustPointConnectedIcon", Culture); } }
        public static global::System.Drawing.Icon TrustPointRestoreIcon { get { return (global::System.Drawing.Icon)ResourceManager.GetObject("TrustPointRestoreIcon", Culture); } }
        public static global::System.Drawing.Bitmap WarningImage { get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("WarningImage", Culture); } }
    }
}

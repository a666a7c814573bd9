/*
 * Holds the shared compile-time constants of the notification program: port and endpoint names,
 * time units, registry key paths, kernel object names and command-line flags. Time values are
 * built from SEC, MIN and HOUR, so intervals and timeouts are in milliseconds, while the snooze
 * timeouts are in seconds. Each value is a const, so it is copied into every caller at compile
 * time, and a change here needs those callers rebuilt.
 */
namespace Ralsalia.Desktop.Notification
{

    public class Constants
    {
        public const string ClientPortName = "MirageNotifyClient";
        public const string ServerPortName = "MirageNotifyServer";
        public const string ServerEndpoint = "MirageNotify";

        // Time
        public const int SEC = 1000;
        /// <summary>
        /// Time units are in milliseconds: MIN is 60 × 1000 and HOUR is 60 × 60000.
        /// </summary>
        public const int MIN = 60000;
        public const int HOUR = 3600000;

        // Data size
        public const double KB = 1024.0;

        public const string ExplorerSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer";
        public const string ExplorerAdvanceSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
        public const string ExplorerSeperateProcessValue = "SeparateProcess";
        public const string ExplorerSeperateDesktopValue = "DesktopProcess";
        public const string ExplorerIconsOnlyValue = "IconsOnly";

        /// <summary>
        /// The Global\ prefix puts the named object in the global kernel namespace, so it is shared
        /// across sessions rather than limited to the caller's session.
        /// </summary>
        public const string GuiMutexName = "Global\\MirageNotificationMutex";       
        public const int WatchdogIntervalMinutes = 5;
        /// <summary>
        /// 5 × 60000 gives 300000 ms, and deriving it from the minutes value keeps the two from
        /// drifting apart.
        /// </summary>
        public const int WatchdogIntervalMs = WatchdogIntervalMinutes * MIN;
        public const int WatchdogServiceLoadIntervalMs = 7 * MIN;

        /// <summary>
        /// One millisecond equals 10000 ticks of 100 nanoseconds, the tick unit of .NET TimeSpan
        /// and DateTime.
        /// </summary>
        public const long MillsecondsInHundredNanoseconds = 10000;
        public const string DispatchWindowName = "RalsaliaDispatchForm";

        public const int TimeMachineConnectionTimeoutMs = 30 * SEC;
        public const int TellerConnectionTimeoutMs = 30 * SEC;

        public const int UpdateTimeMachineProgressIntervalMs = SEC;
        
        //Tray icon notification process arguments
        public const string SecretSecondTimeAroundFlag = "SecondTimeAround";
        public const string WinPeFlag = "WinPeMode";

        //Windows versions
        public const int Win7Major = 6;
        public const int WinXPMajor = 5;

        //UI Culture
        public const string UICultureOverrideKey = @"UICultureOverride";

        //Registry information
        public const string DriverRegistryPath = @"SYSTEM\CurrentControlSet\Services\Mirage";

        //The needed configuration
        public const string ConfigurationKey = @"SOFTWARE\Ralsalia\Mirage Desktop Service";
 
        public const string BootBlockKeyPath = @"SOFTWARE\Ralsalia\Mirage Desktop Service\BootBlock";

        public const string TempUserBackgroundExtension = ".jpg";

        // Snooze time-out in seconds
        public const int ShortSnoozeTimeoutInSeconds = 900;  // 15 minutes
        public const int MediumSnoozeTimeoutInSeconds = 7200;  // 2 hours
        public const int LongSnoozeTimeoutInSeconds = 14400;  // 4 hours

        //INLINE CONSTANTS
        public const string DiskCleanupExeName = "cleanmgr.exe";
        public const string StreamingWindowLogoName = "logo.png";
        public const string OperationMigrationResourceKeyPrefix = "Migration";
        public const string OperationRestoreUserDataResourceKeyPrefix = "RestoreUserData";
        public const string MirageTrayQuitEvent = @"Global\MirageTrayQuitEvent";
        public const string HtaFileProgId = "htafile";
    }
}

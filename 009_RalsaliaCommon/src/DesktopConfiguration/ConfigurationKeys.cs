namespace Ralsalia.Common.DesktopConfiguration
{
    /// <summary>This class contains a list of all configuration keys in the system.</summary>
    public static class ConfigurationKeys
    {
        #region Logging

        /// <summary>Forces garbage collection after every dequeued operation. currently used for debug</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Forces garbage collection after every dequeued operation, currently used for debug", ConfigurationKeyCategory.Performance)]
        public const string ForceGarbageCollection = "forceGarbageCollection";

        /// <summary>Maximum log files before it rollbacks to the first, mostly for use in policy, to edit locally use log4net config</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Maximum log files before it rollbacks to the first, mostly for use in policy, to edit locally use log4net config", ConfigurationKeyCategory.Logging)]
        public const string Log4NetMaxSizeRollBackups = "log4NetMaxSizeRollBackups";

        /// <summary>Maximum file size per single log in MB (e.g. 20MB) mostly for use in policy, to edit locally use log4net config</summary>
        [ConfigurationKey(ConfigurationKeyType.String, "Maximum file size per single log in MB (e.g. 20MB) mostly for use in policy, to edit locally use log4net config", ConfigurationKeyCategory.Logging)]
        public const string Log4NetMaximumFileSize = "log4NetMaximumFileSize";

        /// <summary>Maximum operation capsules to be stored in the Logbook for debugging purposes</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Maximum operation capsules to be stored in the Logbook for debugging purposes", ConfigurationKeyCategory.Logging)]
        public const string MaxCapsuleNumber = "maxCapsuleNumber";

        /// <summary> Max upgrade logs to keep.</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Max upgrade logs to keep", ConfigurationKeyCategory.Logging)]
        public const string MaxUpgradeLogs = "maxUpgradeLogs";

        /// <summary> Max upgrade bundles to keep.</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Max upgrade bundles to keep", ConfigurationKeyCategory.Logging)]
        public const string MaxUpgradeBundles = "maxUpgradeBundles";

        /// <summary> Maximum agent manifests to be stored in the Logbook for debugging purposes </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Maximum agent manifests to be stored in the Logbook for debugging purposes", ConfigurationKeyCategory.Logging)]
        public const string MaxAgentManifestsLogged = "maxAgentManifestsLogged";

        /// <summary>Type of minidump to take on malfunctions, corresponds to the MINIDUMP_TYPE Win32API struct. Disabled on default.</summary>
        [ConfigurationKey(ConfigurationKeyType.String, "Type of minidump to take on malfunctions, corresponds to the MINIDUMP_TYPE Win32API struct. Disabled on default.", ConfigurationKeyCategory.Logging)]
        public const string MiniDumpType = "miniDumpType";

        /// <summary>Maximum number of failed files to report to the server</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Maximum number of failed files to report to the server", ConfigurationKeyCategory.Logging)]
        public const string NumberOfFailedFilesToReport = "numberOfFailedFilesToReport";

        /// <summary>List of performance counters that should not be collected. Designated mostly for troubleshooting, set to Yes</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.Logging)]
        public const string SnoozePerformanceCounters = "SnoozePerformanceCounters";

        /// <summary>Enable NTFS compression on the Ralsalia Volume Information directory</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Enable NTFS compression on the Ralsalia Volume Information directory", ConfigurationKeyCategory.Logging)]
        public const string CompressDataDir = "compressDataDir";

        /// <summary>Save the local registry hives while shutting down, for debug purposes</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Save the local registry hives while shutting down, for debug purposes", ConfigurationKeyCategory.Logging)]
        public const string SaveHivesOnShutdown = "saveHivesOnShutdown";

        /// <summary>Take a persistent VSS on shutdown, a special feature to help debug operations</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Take a persistent VSS on shutdown, a special feature to help debug operations", ConfigurationKeyCategory.Logging)]
        public const string TakePersistentVssOnShutdown = "takePersistentVssOnShutdown";

        #region BranchReflectorAnomaliesMonitor

        /// <summary>Are Mirage Agent events being sent when anomalies are detected in branch reflector?</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Are events being sent when anomalies in branch reflector service are detected?", ConfigurationKeyCategory.Logging)]
        public const string BranchReflectorAnomaliesMonitoringEnabled = "branchReflectorAnomaliesMonitoringEnabled";

        /// <summary> Determines the interval in minutes of which the percentage of anomalous states are calculated </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Determines the interval in minutes of which the percentage of anomalous states are calculated", ConfigurationKeyCategory.Logging)]
        public const string BranchReflectorAnomaliesMonitoredIntervalInMinutes = "branchReflectorAnomaliesMonitoredIntervalInMinutes";

        /// <summary> Determines the percentage of the monitored interval the machine should wait for an absent branch reflector before sending and event </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Determines the percentage of the monitored interval the machine should wait for an absent branch reflector before sending and event", ConfigurationKeyCategory.Logging)]
        public const string BranchReflectorAbsentEventThreshold = "branchReflectorAbsentEventThreshold";

        /// <summary> Determines the percentage of the monitored interval the machine should wait for an absent branch reflector before sending and event </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Determines the percentage of the monitored interval the machine should wait for an absent branch reflector before sending and event", ConfigurationKeyCategory.Logging)]
        public const string BranchReflectorBusyEventThreshold = "branchReflectorBusyEventThreshold";

        /// <summary> Determines the percentage of the monitored interval the machine should wait for an absent branch reflector before sending and event </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Determines the percentage of the monitored interval the machine should wait for an absent branch reflector before sending and event", ConfigurationKeyCategory.Logging)]
        public const string BranchReflectorCachingEventThreshold = "branchReflectorCachingEventThreshold";

        /// <summary> Determines the interval in minutes to send repeated events if the anomaly continues </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Determines the interval in minutes to send repeated events if the anomaly continues", ConfigurationKeyCategory.Logging)]
        public const string BranchReflectorAnomaliesNagIntervalInMinutes = "branchReflectorAnomaliesNagIntervalInMinutes";

        #endregion BranchReflectorAnomaliesMonitor

        #endregion Logging

        #region UserExperience

        /// <summary>At Boot, Login or Unsuspension in the agent an interceptive gina screen is shown to the user. When the user unlocks, Mirage will continue its work</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Enables the post-boot screen that locks the user from logging in until Mirage finishes operations", ConfigurationKeyCategory.UserExperience)]
        public const string EnableCredentialProvider = "enableCredentialProvider";

        /// <summary>
        /// Declared as Long rather than Integer, so a policy value for this millisecond interval is
        /// read with a 64-bit type. The attribute carries no description text, so a listing built
        /// from the attribute shows only the key and its type.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Long, "", ConfigurationKeyCategory.UserExperience)]
        public const string BootSnoozeIntervalMs = "bootSnoozeIntervalMs";

        /// <summary>
        /// Boolean companion to bootSnoozeIntervalMs. It sits next to that interval in the
        /// UserExperience category, and its name ties it to the boot snooze.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "", ConfigurationKeyCategory.UserExperience)]
        public const string AddRandomIntervalToBootSnooze = "addRandomIntervalToBootSnooze";

        /// <summary>
        /// Integer key whose name pairs it with throttleAwakeTime. The two should be edited
        /// together in policy, because the names suggest alternating sleep and awake periods.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.UserExperience)]
        public const string ThrottleSleepTime = "throttleSleepTime";

        /// <summary>
        /// Counterpart of throttleSleepTime, also typed Integer and filed under UserExperience.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.UserExperience)]
        public const string ThrottleAwakeTime = "throttleAwakeTime";

        /// <summary>
        /// A String rather than an enum-typed key, so policy may store any text here. Its accepted
        /// values are defined by whatever reads the key, not by this catalogue.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.String, "", ConfigurationKeyCategory.UserExperience)]
        public const string ThrottlingMode = "throttlingMode";

        /// <summary>
        /// Integer key in the throttling group. Its unit is not given by its name or by a
        /// description.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.UserExperience)]
        public const string ThrottleUserIdleTime = "throttleUserIdleTime";

        /// <summary>
        /// The only Double in the throttling group, so a fractional threshold can be stored in
        /// policy. It is paired with the Boolean throttleDiskQueueEnabled below.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Double, "", ConfigurationKeyCategory.UserExperience)]
        public const string ThrottleDiskQueueThreshold = "throttleDiskQueueThreshold";

        /// <summary>
        /// Boolean switch that pairs by name with throttleDiskQueueThreshold above.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "", ConfigurationKeyCategory.UserExperience)]
        public const string ThrottleDiskQueueEnabled = "throttleDiskQueueEnabled";

        /// <summary>
        /// Typed Integer although its name says "Mode", so the modes are stored as numbers rather
        /// than text, unlike throttlingMode, which is a String.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.UserExperience)]
        public const string AutoRebootMode = "autoRebootMode";

        /// <summary>Time in minutes for the short snooze</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time in minutes for the short snooze", ConfigurationKeyCategory.UserExperience)]
        public const string ShortSnoozeInMinutes = "shortSnoozeInMinutes";

        /// <summary>Time in minutes for the medium snooze</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time in minutes for the medium snooze", ConfigurationKeyCategory.UserExperience)]
        public const string MediumSnoozeInMinutes = "mediumSnoozeInMinutes";

        /// <summary>Time in minutes for the long snooze</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time in minutes for the long snooze", ConfigurationKeyCategory.UserExperience)]
        public const string LongSnoozeInMinutes = "longSnoozeInMinutes";

        /// <summary>
        /// Integer key with no unit in its name or description, unlike the snooze keys above, which
        /// state minutes.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.UserExperience)]
        public const string PreUpgradeBalloonInterval = "preUpgradeBalloonInterval";

        /// <summary>Show a balloon to the user when an upgrade is performed</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Show a balloon to the user when an upgrade is performed", ConfigurationKeyCategory.UserExperience)]
        public const string ShowUpgradeBalloon = "showUpgradeBalloon";

        /// <summary>Show a restart recommendation balloon when installing</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Show a restart recommendation balloon when installing", ConfigurationKeyCategory.UserExperience)]
        public const string ShowRestartRecommendationBalloon = "showRestartRecommendationBalloon";

        /// <summary>
        /// The InSeconds suffix gives the unit. It pairs with bootNagReminderInSeconds below.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.UserExperience)]
        public const string BootNagTimeoutInSeconds = "bootNagTimeoutInSeconds";

        /// <summary>
        /// Seconds-based Integer that pairs with bootNagTimeoutInSeconds above.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.UserExperience)]
        public const string BootNagReminderInSeconds = "bootNagReminderInSeconds";

        /// <summary>
        /// The key string starts with a capital letter, unlike most keys here. Policy lookups use
        /// this exact string, so its casing is part of the key.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "", ConfigurationKeyCategory.UserExperience)]
        public const string SilentFileLevelRestoreShellUI = "SilentFileLevelRestoreShellUI";

        /// <summary>
        /// Boolean key in UserExperience. It sits beside balloonsTimeoutInSeconds, which sets the
        /// duration of notification balloons.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "", ConfigurationKeyCategory.UserExperience)]
        public const string ShowBalloons = "showBalloons";

        /// <summary>Duration in seconds of notification balloons</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Duration in seconds of notification balloons", ConfigurationKeyCategory.UserExperience)]
        public const string BalloonsTimeoutInSeconds = "balloonsTimeoutInSeconds";

        /// <summary>
        /// Boolean key in UserExperience with no description text in its attribute.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "", ConfigurationKeyCategory.UserExperience)]
        public const string HideTrayIcon = "hideTrayIcon";

        /// <summary>Should Mirage throttle restore/rebase operations</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Should Mirage throttle restore/rebase operations", ConfigurationKeyCategory.UserExperience)]
        public const string ThrottleRestoreOperations = "throttleRestoreOperations";

        #region TrustPoint

        /// <summary> Indication of whether the File Portal (aka Mfod) service is enabled in the agent </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Should File Protal be enabled", ConfigurationKeyCategory.TrustPoint)]
        public const string WebAccessOptionEnabled = "webAccessOptionEnabled";

        /// <summary>Should the alternative brand be used as a product name</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Should the alternative brand be used as a product name", ConfigurationKeyCategory.TrustPoint)]
        public const string IsRebranded = "isRebranded";

        /// <summary>The alternative brand to be used as a product name</summary>
        [ConfigurationKey(ConfigurationKeyType.String, "", ConfigurationKeyCategory.TrustPoint)]
        public const string Brand = "brand";

        #endregion TrustPoint

        #endregion UserExperience

        #region Streaming

        /// <summary>Files of these extensions will be streamed any matter their size</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.Streaming)]
        public const string StreamingSafeList = "streamingSafeList";

        /// <summary>Files of these extensions will not be streamed under no circumstances</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.Streaming)]
        public const string StreamingFailList = "streamingFailList";

        /// <summary>
        /// MultiString key, so one policy value holds a list of entries. It sits among the
        /// extension lists used for streaming.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.Streaming)]
        public const string PeFileTypes = "peFileTypes";

        /// <summary>
        /// Extension list for one Windows version. The parallel win7SafeDownloadExtensions key
        /// holds the list for the other version, so the two lists are kept separately.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.Streaming)]
        public const string WinXPSafeDownloadExtensions = "winxpSafeDownloadExtensions";

        /// <summary>
        /// Windows 7 counterpart of winxpSafeDownloadExtensions, also typed MultiString.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.Streaming)]
        public const string Win7SafeDownloadExtensions = "win7SafeDownloadExtensions";

        /// <summary>Time in miliseconds to collect boot dynamic minimal set</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time in miliseconds to collect boot dynamic minimal set", ConfigurationKeyCategory.Streaming)]
        public const string HintsCollectionIntervalAfterBoot = "hintsCollectionIntervalAfterBoot";

        /// <summary>Time in miliseconds to collect login dynamic minimal set</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time in miliseconds to collect login dynamic minimal set", ConfigurationKeyCategory.Streaming)]
        public const string HintsCollectionIntervalAfterLogin = "hintsCollectionIntervalAfterLogin";

        /// <summary>
        /// Integer size threshold with no unit in its name. It is distinct from
        /// noBlockFileSizeThreshold further down.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.Streaming)]
        public const string StreamingFileSizeThreshold = "streamingFileSizeThreshold";

        /// <summary>Enable streaming on operations</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Enable streaming on operations", ConfigurationKeyCategory.Streaming)]
        public const string StreamingEnabled = "streamingEnabled";

        /// <summary>
        /// Boolean switch. It sits beside the four Double weights and the priority boost that
        /// follow, which the name suggests it gates.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "", ConfigurationKeyCategory.Streaming)]
        public const string StreamingPrioritiesEnabled = "streamingPrioritiesEnabled";

        /// <summary>
        /// The first of four Double weights: prefetch, last modified, last access and path. Each is
        /// a separate key, so each can be tuned alone.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Double, "", ConfigurationKeyCategory.Streaming)]
        public const string StreamingWindowsPrefetchWeight = "streamingWindowsPrefetchWeight";

        /// <summary>
        /// Double weight that pairs with the Integer streamingLastModifiedIntervalMinutes below.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Double, "", ConfigurationKeyCategory.Streaming)]
        public const string StreamingLastModifiedWeight = "streamingLastModifiedWeight";

        /// <summary>
        /// Double weight that pairs with the last-access interval and max-items keys below.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Double, "", ConfigurationKeyCategory.Streaming)]
        public const string StreamingLastAccessWeight = "streamingLastAccessWeight";

        /// <summary>
        /// The fourth Double weight in the streaming priority group.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Double, "", ConfigurationKeyCategory.Streaming)]
        public const string StreamingPathWeight = "streamingPathWeight";

        /// <summary>
        /// Typed Integer, unlike the Double weights above, so the boost can only be stored as a
        /// whole number.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.Streaming)]
        public const string StreamingOnDemandPriorityBoost = "streamingOnDemandPriorityBoost";

        /// <summary>
        /// Minutes-based Integer, the counterpart of streamingLastAccessIntervalMinutes below.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.Streaming)]
        public const string StreamingLastModifiedIntervalMinutes = "streamingLastModifiedIntervalMinutes";

        /// <summary>The interval that will be used to determine whether a file in the last access list is too old. This will then be used to help clear  the list</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "The interval that will be used to determine whether a file in the last access list is too old. This will then be used to help clear the list", ConfigurationKeyCategory.Streaming)]
        public const string StreamingLastAccessIntervalMinutes = "streamingLastAccessIntervalMinutes";

        /// <summary>Maximum items in the streaming last access file list</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Maximum items in the streaming last access file list", ConfigurationKeyCategory.Streaming)]
        public const string StreamingLastAccessMaxItems = "streamingLastAccessMaxItems";

        /// <summary>Enable streaming when download was finished and Mirage is awaiting user to accept reboot.</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Enable streaming when download was finished and Mirage is awaiting user to accept reboot.", ConfigurationKeyCategory.Streaming)]
        public const string PendingRebootStreamingEnabled = "pendingRebootStreamingEnabled";

        /// <summary>
        /// Seconds-based Integer limit. It is separate from streamingRequestTimeoutSeconds, so the
        /// two limits are set independently.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.Streaming)]
        public const string MaxStreamingBlockSeconds = "maxStreamingBlockSeconds";

        /// <summary>
        /// Seconds-based timeout, distinct from maxStreamingBlockSeconds above.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.Streaming)]
        public const string StreamingRequestTimeoutSeconds = "streamingRequestTimeoutSeconds";

        /// <summary>
        /// Integer cap on the item count of a form, tied to the Windows Forms user interface rather
        /// than to streaming data.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.Streaming)]
        public const string MaxItemsInStreamingStatusForm = "maxItemsInStreamingStatusForm";

        /// <summary>
        /// MultiString list of extensions. It pairs with noBlockFileSizeThreshold below.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.Streaming)]
        public const string NoBlockFileExtensions = "noBlockFileExtensions";

        /// <summary>
        /// Integer threshold that pairs with noBlockFileExtensions above. Its unit is not stated.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.Streaming)]
        public const string NoBlockFileSizeThreshold = "noBlockFileSizeThreshold";

        #endregion Streaming

        #region Connection

        /// <summary>Mirage Server address. Can be overriden by View Agent registry value</summary>
        [ConfigurationKey(ConfigurationKeyType.String, "Mirage Server address. Can be overriden by View Agent registry value", ConfigurationKeyCategory.Connection)]
        public const string ServerAddress = "serverAddress";

        /// <summary>Enables SSL when connecting to the server. Can be overriden by View Agent registry value</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Enables SSL when connecting to the server. Can be overriden by View Agent registry value", ConfigurationKeyCategory.Connection)]
        public const string UseSslTransport = "useSslTransport";

        /// <summary>Enables Self Kitting when connecting to the server.</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Enables Self Kitting when connecting to the server.", ConfigurationKeyCategory.Connection)]
        public const string UseSelfKitting = "useSelfKitting";

        /// <summary>Time in miliseconds between most attempts to reconnect to the server</summary>
        [ConfigurationKey(ConfigurationKeyType.Long, "Time in miliseconds between most attempts to reconnect to the server", ConfigurationKeyCategory.Connection)]
        public const string ReconnectIntervalMs = "reconnectIntervalMs";

        /// <summary>Time in miliseconds between attempts to reconnect to the server by rejected desktops</summary>
        [ConfigurationKey(ConfigurationKeyType.Long, "Time in miliseconds between attempts to reconnect to the server by rejected desktops", ConfigurationKeyCategory.Connection)]
        public const string RejectedContainerReconnectIntervalMs = "rejectedContainerReconnectIntervalMs";

        /// <summary>Time in miliseconds between attempts to reconnect to the server by not assigned desktops</summary>
        [ConfigurationKey(ConfigurationKeyType.Long, "Time in miliseconds between attempts to reconnect to the server by not assigned desktops", ConfigurationKeyCategory.Connection)]
        public const string PvdNotAssignedReconnectIntervalMs = "pvdNotAssignedReconnectIntervalMs";

        /// <summary>Time in miliseconds for the short reconnect interval, which is only used for reconnection after a network disconnect</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time in miliseconds for the short reconnect interval, which is only used for reconnection after a network disconnect", ConfigurationKeyCategory.Connection)]
        public const string ShortReconnectIntervalMs = "shortReconnectIntervalMs";

        /// <summary>Time in miliseconds to reconnect to the server after an operation failure</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time in miliseconds to reconnect to the server after an operation failure", ConfigurationKeyCategory.Connection)]
        public const string FailureIntervalMs = "failureIntervalMs";

        /// <summary>Time in miliseconds to reconnect to the server after a not enough diskspace erorr</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time in miliseconds to reconnect to the server after a not enough diskspace erorr", ConfigurationKeyCategory.Connection)]
        public const string NotEnoughDiskSpaceIntervalMs = "notEnoughDiskSpaceIntervalMs";

        /// <summary>Time in miliseconds to reconnect to the server after a VSS failure</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time in miliseconds to reconnect to the server after a VSS failure", ConfigurationKeyCategory.Connection)]
        public const string VssFailureIntervalMs = "vssFailureIntervalMs";

        /// <summary>Time in miliseconds to reconnect to the server after an upload was blocked</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time in miliseconds to reconnect to the server after an upload was blocked", ConfigurationKeyCategory.Connection)]
        public const string UploadBlockedIntervalMs = "uploadBlockedIntervalMs";

        /// <summary>Time in miliseconds to reconnect to the server when receiving a force upload command from the server</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time in miliseconds to reconnect to the server when receiving a force upload command from the server", ConfigurationKeyCategory.Connection)]
        public const string ForceUploadIntervalMs = "forceUploadIntervalMs";

        /// <summary>Time in miliseconds to reconnect to the server after a server-side error</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time in miliseconds to reconnect to the server after a server-side error", ConfigurationKeyCategory.Connection)]
        public const string ServerFailureRetryIntervalMs = "serverFailureRetryIntervalMs";

        #endregion Connection

        #region Internal

        /// <summary>
        /// Milliseconds-based Integer, filed under Internal rather than Connection even though it
        /// is a retry interval.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.Internal)]
        public const string ShutdownRetryIntervalMs = "shutdownRetryIntervalMs";

        /// <summary>
        /// Integer cap whose name ties it to the hint keys around it, such as hintWindowSize and
        /// forceHints.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.Internal)]
        public const string MaxPersistedHints = "maxPersistedHints";

        /// <summary>
        /// Integer size key in the hint group.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.Internal)]
        public const string HintWindowSize = "hintWindowSize";

        /// <summary>Paths to files which will be scanned on every scan</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Paths to files which will be scanned on every scan", ConfigurationKeyCategory.Internal)]
        public const string ForceHints = "forceHints";

        /// <summary>
        /// MultiString list, so several entries are held in one policy value.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.Internal)]
        public const string PrePivotServicesToDisable = "prePivotServicesToDisable";

        /// <summary>
        /// Integer count threshold in the Internal group.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.Internal)]
        public const string FailureCounterFullScanThreshold = "failureCounterFullScanThreshold";

        /// <summary>Time in minutes that has passed that will trigger a download verification when waiting for a user reboot</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time in minutes that has passed that will trigger a download verification when waiting for a user reboot", ConfigurationKeyCategory.Internal)]
        public const string VerificationThresholdInMinutes = "verificationThresholdInMinutes";

        /// <summary>
        /// Milliseconds-based Integer. It pairs with the pendingBootValidationsEnabled switch
        /// below.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.Internal)]
        public const string PendingBootValidationsIntervalMs = "pendingBootValidationsIntervalMs";

        /// <summary>
        /// Boolean switch that pairs with pendingBootValidationsIntervalMs above.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "", ConfigurationKeyCategory.Internal)]
        public const string PendingBootValidationsEnabled = "pendingBootValidationsEnabled";

        /// <summary>Maximum number to verify a download when waiting for a user reboot</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Maximum number to verify a download when waiting for a user reboot", ConfigurationKeyCategory.Internal)]
        public const string MaxVerifications = "maxVerifications";

        /// <summary>
        /// The key string is PascalCase, as are the next two keys. Lookups use these exact strings,
        /// so they must not be normalised to camelCase.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.Internal)]
        public const string GuiUpdateIntervalMs = "GuiUpdateIntervalMs";

        /// <summary>
        /// PascalCase key string like its neighbours. The casing of the stored policy name must
        /// match.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.Internal)]
        public const string AgentUpdateIntervalMs = "AgentUpdateIntervalMs";

        /// <summary>Interval in miliseconds in which the machine information will be updated. This includes users, groups, characteristics, etc.</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Interval in miliseconds in which the machine information will be updated. This includes users, groups, characteristics, etc.", ConfigurationKeyCategory.Internal)]
        public const string MachineInformationUpdateIntervalMs = "MachineInformationUpdateIntervalMs";

        /// <summary>Interval in seconds where the notification will trigger a taskbar refresh</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Interval in seconds where the notification will trigger a taskbar refresh", ConfigurationKeyCategory.Internal)]
        public const string TaskbarRefreshInSeconds = "taskbarRefreshInSeconds";

        /// <summary>
        /// Boolean key in Internal with no description text in its attribute.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "", ConfigurationKeyCategory.Internal)]
        public const string GeneralizeLocalSids = "generalizeLocalSids";

        /// <summary>Number of retries to delete a network component</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Number of retries to delete a network component", ConfigurationKeyCategory.Internal)]
        public const string NumberOfRetriesToDeleteNetworkComponent = "numberOfRetriesToDeleteNetworkComponent";

        /// <summary>Timeout in milliseconds to install/deinstall a network component</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Timeout in milliseconds to install/deinstall a network component", ConfigurationKeyCategory.Internal)]
        public const string TimeoutInstallNetworkComponentMs = "timeoutInstallNetworkComponentMs";

        /// <summary>Enables a sanity check that the upload will not remove system critical files</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Enables a sanity check that the upload will not remove system critical files", ConfigurationKeyCategory.Internal)]
        public const string UploadManifestContentSanityCheckEnabled = "uploadManifestContentSanityCheckEnabled";

        /// <summary>Paths that should not be deleted by upload manifest</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Paths that should not be deleted by upload manifest", ConfigurationKeyCategory.Internal)]
        public const string UploadManifestContentSanityPaths = "uploadManifestContentSanityPaths";

        /// <summary>Interval between upgrade attempts in the upgrade service in seconds</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Interval between upgrade attempts in the upgrade service in seconds", ConfigurationKeyCategory.Internal)]
        public const string UpgradeServiceAttemptIntervalInSeconds = "upgradeServiceAttemptIntervalInSeconds";

        /// <summary>Rearm windows to clear CMID</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Rearm windows to clear CMID", ConfigurationKeyCategory.Internal)]
        public const string PerformRearm = "performRearm";

        /// <summary>Indicate the desktop runs as Cocato capture tool</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Indicate the desktop runs as Cocato capture tool", ConfigurationKeyCategory.Internal)]
        public const string RunningAsCocatoCaptureTool = "RunningAsCocatoCaptureTool";

        /// <summary>Indicate the mirage plugin for cocato is running as virtual-process mode</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Indicate the mirage plugin for cocato is running as virtual-process mode", ConfigurationKeyCategory.Internal)]
        public const string RunningCocatoPluginAsVirtualProcess = "RunningCocatoPluginAsVirtualProcess";

        /// <summary>Paths created with mangled names in staging area</summary>
        [ConfigurationKey(ConfigurationKeyType.String, "Paths created with mangled names in staging area", ConfigurationKeyCategory.Internal)]
        public const string MangledPathInStagingArea = "MangledPathInStagingArea";

        #endregion Internal

        #region Upload

        /// <summary>
        /// Typed Long in milliseconds, unlike most Ms keys, which are Integer.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Long, "", ConfigurationKeyCategory.Upload)]
        public const string MaxPauseIntervalMs = "maxPauseIntervalMs";

        /// <summary>Enables the Signature map feature, which speed up scans for well known Windows files</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Enables the Signature map feature, which speed up scans for well known Windows files", ConfigurationKeyCategory.Upload)]
        public const string EnableSignatureMap = "enableSignatureMap";

        /// <summary>When false, no files will be uploaded to server. Use with caution as this may cause severe consequences in some scenarios</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "When false, no files will be uploaded to server. Use with caution as this may cause severe consequences in some scenarios", ConfigurationKeyCategory.Upload)]
        public const string DataProtectionEnabled = "dataProtectionEnabled";

        /// <summary>
        /// There is no summary comment here, but the attribute does carry a description.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "The maximal number of days without backup before altering the user in the backup status message", ConfigurationKeyCategory.Upload)]
        public const string MaxDaysWithoutBackup = "maxDaysWithoutBackup";

        #endregion Upload

        #region PostScripts

        /// <summary>
        /// This key and the three after it are String paths, each with a one-line description in
        /// its attribute.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.String, "Path to base layer postscript", ConfigurationKeyCategory.PostScripts)]
        public const string BiUpdateScriptPath = "biUpdateScriptPath";

        /// <summary>
        /// String path key in the PostScripts group.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.String, "Path to migration postscript", ConfigurationKeyCategory.PostScripts)]
        public const string MigrationScriptPath = "migrationScriptPath";

        /// <summary>
        /// String path key in the PostScripts group.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.String, "Path to provisioning postscript", ConfigurationKeyCategory.PostScripts)]
        public const string ProvisioningScriptPath = "provisioningScriptPath";

        /// <summary>
        /// According to its attribute description, this script runs after every operation, unlike
        /// the phase-specific scripts above.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.String, "Path to post-commit script, This script runs after every operation", ConfigurationKeyCategory.PostScripts)]
        public const string CommitScriptPath = "commitScriptPath";
        
        /// <summary>The prefixed name of a post layer script, that support wild card characters. As there are potentially many post layer scripts.</summary>
        [ConfigurationKey(ConfigurationKeyType.String, "The prefixed name of a post layer script, that support wild card characters. As there are potentially many post layer scripts.", ConfigurationKeyCategory.PostScripts)]
        public const string PostLayerScriptsSuffix = "postLayerScriptsSuffix";

        /// <summary>
        /// Seconds-based Integer limit for the scripts in this group.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Maximum time in seconds that a post-script is allowed to run", ConfigurationKeyCategory.PostScripts)]
        public const string PostScriptTimeoutInSeconds = "postScriptTimeoutInSeconds";

        #endregion PostScripts

        #region VolumeShadowService

        /// <summary>Threshold of consecutive VSS failures before attempting to fix VSS on XP</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Threshold of consecutive VSS failures before attempting to fix VSS on XP", ConfigurationKeyCategory.VSS)]
        public const string VssFixThreshold = "vssFixThreshold";

        /// <summary>
        /// Milliseconds by its name. The attribute description names no unit.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time limit for taking a VSS snapshot", ConfigurationKeyCategory.VSS)]
        public const string TakeVssTimeoutMs = "takeVssTimeoutMs";

        /// <summary>
        /// Milliseconds by its name. It is a separate limit from takeVssTimeoutMs.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time limit for canceling an attepted take of a VSS snapshot", ConfigurationKeyCategory.VSS)]
        public const string CancelVssTimeoutMs = "cancelVssTimeoutMs";

        /// <summary>Delimited VSS error codes of non fatal errors</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Delimited VSS error codes of non fatal errors", ConfigurationKeyCategory.VSS)]
        public const string NonFatalVssErrors = "nonFatalVssErrors";

        /// <summary>Flag forcing the use of the System provider instead of the Default provider</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Flag forcing the use of the System provider instead of the Default provider", ConfigurationKeyCategory.VSS)]
        public const string VssForceSystemProvider = "VssForceSystemProvider";

        /// <summary>Time in miliseconds since last VSS disk space balloon was shown before another will be shown</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time in miliseconds since last VSS disk space balloon was shown before another will be shown", ConfigurationKeyCategory.VSS)]
        public const string VssDiskSpaceBalloonThresholdMs = "vssDiskSpaceBalloonThresholdMs";

        /// <summary>For positive values, sets the Windows VSS MinDiffAreaFileSize setting to this value. This value controls the minimum VSS size</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "For positive values, sets the Windows VSS MinDiffAreaFileSize setting to this value. This value controls the minimum VSS size", ConfigurationKeyCategory.VSS)]
        public const string VssStorageQuota = "vssStorageQuota";

        /// <summary>Timeout in seconds for a single operation when fixing VSS on XP</summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Timeout in seconds for a single operation when fixing VSS on XP", ConfigurationKeyCategory.VSS)]
        public const string VssFixSingleOperationTimeoutInSeconds = "vssFixSingleOperationTimeoutInSeconds";

        /// <summary>VSS Writers GUID which will trigger a VSS retry on failure</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "VSS Writers GUID which will trigger a VSS retry on failure", ConfigurationKeyCategory.VSS)]
        public const string VssCriticalWritersGuid = "vssCriticalWritersGuid";

        /// <summary>Should Mirage use persistent VSS snapshots for upload operations</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Should Mirage use persistent VSS snapshots for upload operations", ConfigurationKeyCategory.VSS)]
        public const string UsePersistentVssForScan = "usePersistentVssForScan";

        #endregion VolumeShadowService

        #region PlugAndPlay

        /// <summary>
        /// MultiString list in PlugAndPlay.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.PlugAndPlay)]
        public const string BusCleanupBlackList = "busCleanupBlackList";

        /// <summary>Temporarly removes policies that might prevent the machine to boot. See MS kb2773300</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Temporarly removes policies that might prevent the machine to boot. See MS kb2773300", ConfigurationKeyCategory.PlugAndPlay)]
        public const string ShouldNukeDisableCddb = "shouldNukeDisableCddb";

        /// <summary>
        /// MultiString list in PlugAndPlay.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.PlugAndPlay)]
        public const string BootHealerBlacklist = "bootHealerBlacklist";

        /// <summary>
        /// MultiString list of services.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.PlugAndPlay)]
        public const string LinkedBootCriticalServices = "linkedBootCriticalServices";

        /// <summary>
        /// MultiString list of services.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.PlugAndPlay)]
        public const string CriticalServicesToActivate = "criticalServicesToActivate";

        /// <summary>
        /// MultiString list of device IDs.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.PlugAndPlay)]
        public const string CriticalDeviceIdsSafeList = "criticalDeviceIdsSafeList";

        /// <summary>
        /// MultiString list in PlugAndPlay.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.PlugAndPlay)]
        public const string ClassFilterWhiteList = "classFilterWhiteList";

        /// <summary>
        /// Seconds-based Integer that pairs with pnpQuietMaxTimeoutSeconds below.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.PlugAndPlay)]
        public const string PnpQuietThresholdSeconds = "pnpQuietThresholdSeconds";

        /// <summary>
        /// Seconds-based upper limit that goes with pnpQuietThresholdSeconds.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.PlugAndPlay)]
        public const string PnpQuietMaxTimeoutSeconds = "pnpQuietMaxTimeoutSeconds";

        /// <summary>
        /// Seconds-based limit, separate from the quiet limits above.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.PlugAndPlay)]
        public const string PnpReenumerateMaxTimeoutSeconds = "pnpReenumerateMaxTimeoutSeconds";

        /// <summary>
        /// Seconds-based limit whose name restricts it to non-XP Windows.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "", ConfigurationKeyCategory.PlugAndPlay)]
        public const string PnpWindowsNonXpTimeoutSeconds = "pnpWindowsNonXpTimeoutSeconds";

        /// <summary>
        /// MultiString list of hardware IDs.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.PlugAndPlay)]
        public const string VirtualDevicesHardwareIdsToInstall = "virtualDevicesHardwareIdsToInstall";

        /// <summary> List of valid ConfigManagerErrorCodes for devices. Devices detected with these error codes will not be removed during system device cleanup</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "List of valid ConfigManagerErrorCodes for devices. Devices detected with these error codes will not be removed during system device cleanup", ConfigurationKeyCategory.PlugAndPlay)]
        public const string PnpValidErrorStates = "pnpValidErrorStates";

        #endregion PlugAndPlay

        #region LayeringInternal

        /// <summary>This key holds a list of mof files that need to be compiled after the file system came into effect. Delimited with ;</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "List of WMI Mof files that need to be compiled after a image operation. Delimited by ;", ConfigurationKeyCategory.LayeringInternal)]
        public const string MofsToRecover = "mofsToRecover";

        /// <summary> This key holds a flag indicating whether or not to verify trust on catroot2 </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Trigger a trust verification before catroot2 rebuild on startup when catroot2 was previously evicted", ConfigurationKeyCategory.LayeringInternal)]
        public const string VerifyTrustEnabled = "verifyTrustEnabled";

        /// <summary> This key holds a flag indicating whether or not to rebuild catroot2 </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Trigger a catroot2 rebuild on startup when catroot2 was previously evicted", ConfigurationKeyCategory.LayeringInternal)]
        public const string RebuildCatroot2Enabled = "rebuildCatroot2Enabled";

        /// <summary> This key holds the timetout for rebuilding catroot2 </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Time in seconds to timeout when rebuilding catroot2", ConfigurationKeyCategory.LayeringInternal)]
        public const string RebuildCatroot2TimeoutInSeconds = "rebuildCatroot2TimeoutInSeconds";

        /// <summary> Disk size threshold to determine which disks are removable. If size is less than this value, it is considered removable </summary>
        [ConfigurationKey(ConfigurationKeyType.Long, "", ConfigurationKeyCategory.LayeringInternal)]
        public const string DiskSizeThreshold = "DiskSizeThreshold";

        /// <summary> This key holds a list of roots to cleaup </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.LayeringInternal)]
        public const string RootDevicesToClean = "RootDevicesToClean";

        /// <summary> This key holds a list of roots to validate that they don't exist at all in this machine </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.LayeringInternal)]
        public const string RootDevicesToValidate = "RootDevicesToValidate";

        /// <summary> This key holds a list of buses that will not be cleaned ever, since this is the only path to the disk we use. </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.LayeringInternal)]
        public const string BusesNotToClean = "BusesNotToClean";

        /// <summary> A regular expression used to identify Crt packages. Crt packages need to be installed, this is why we need to remember them. </summary>
        [ConfigurationKey(ConfigurationKeyType.String, "A regular expression used to identify Crt Packages that need to be installed", ConfigurationKeyCategory.LayeringInternal)]
        public const string CrtPackageIdentifierRegex = "crtPackageIdentifierRegex";

        /// <summary> This registry key holds a list of inf file names to clean after pciclean in Windows 7 only. Seperated with ; </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.LayeringInternal)]
        public const string Win7OemInfsToClean = "win7OemInfsToClean";

        /// <summary> This registry key holds a list of third party drivers that should be deleted </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.LayeringInternal)]
        public const string NonInboxDrivers = "nonInboxDrivers";

        /// <summary> A list of bus suffixes, which should be removed in the cleanup, but not around the volume </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.LayeringInternal)]
        public const string NonFixedBusIds = "nonFixedBusIds";

        /// <summary> A list of services that might have their path downgraded by the CleanPci in the SysWow64 folder. See bug #196221 </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "", ConfigurationKeyCategory.LayeringInternal)]
        public const string ServicesToCheckInSysWow64 = "servicesToCheckInSysWow64";

        /// <summary> A list of registry paths under HKLM\Soft that will be taken from server and not kept from local </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Registry subkeys in the Software hive to be preserved from the BI", ConfigurationKeyCategory.LayeringInternal)]
        public const string SoftwareKeysToBringEntirelyFromBi = "softwareKeysToBringEntirelyFromBi";

        /// <summary> Should we delete WinSxS packages that are already present on the server </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "", ConfigurationKeyCategory.LayeringInternal)]
        public const string EvictRedundantWinSxsPackages = "evictRedundantWinSxsPackages";

        /// <summary> Should we delete WinSxS files that are already present on the server </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "", ConfigurationKeyCategory.LayeringInternal)]
        public const string EvictRedundantWinSxsFiles = "evictRedundantWinSxsFiles";

        /// <summary> Timeout in seconds for the driver store util </summary>
        [ConfigurationKey(ConfigurationKeyType.Long, "Timeout in seconds for the driver store util", ConfigurationKeyCategory.LayeringInternal)]
        public const string DriverStoreUtilTimeoutInSeconds = "driverStoreUtilTimeoutInSeconds";

        #endregion LayeringInternal

        #region DomainJoin

        /// <summary>
        /// Boolean key whose true value disables the feature, the opposite sense of most Enabled
        /// keys.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Disable domain join", ConfigurationKeyCategory.DomainJoin)]
        public const string DomainJoinDisabled = "domainJoinDisabled";

        /// <summary> The maximum amount of time to try and join a domain in a single boot session. </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Number of retries when joining a domain in a specific boot session", ConfigurationKeyCategory.DomainJoin)]
        public const string DomainJoinRetries = "domainJoinRetries";

        /// <summary> The time to sleep between a domain join attempt. </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Interval between domain join attempts in miliseconds", ConfigurationKeyCategory.DomainJoin)]
        public const string DomainJoinIntervalMs = "domainJoinIntervalMs";

        /// <summary> The errors which are fatal when joining a domain </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Error codes that won't trigger domain rejoin", ConfigurationKeyCategory.DomainJoin)]
        public const string NonRetriableDomainJoinErrors = "nonRetriableDomainJoinErrors";

        /// <summary> The errors which will cause a failure without retry and the error did not occur locally.(Exists only in the case of a offline domain join). </summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Error codes that won't trigger domain rejoin when occured on the server-side. Only in offline domain join scenarios.", ConfigurationKeyCategory.DomainJoin)]
        public const string NonRetriableOfflineDomainJoinServerErrors = "nonRetriableOfflineDomainJoinServerErrors";

        #endregion DomainJoin

        #region Migration/Provisioning

        /// <summary>The maximum time in second we are willing to wait for USMT to finish it's execution. </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Maximum time in seconds that USMT is allowed to run", ConfigurationKeyCategory.MigrationAndProvisioning)]
        public const string UsmtScriptTimeoutInSeconds = "usmtScriptTimeoutInSeconds";

        /// <summary>
        /// String file path. It pairs with usmtLoadProgressLogPath below.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.String, "File path to the USMT scanstate progress log", ConfigurationKeyCategory.MigrationAndProvisioning)]
        public const string UsmtScanProgressLogPath = "usmtScanProgressLogPath";

        /// <summary>
        /// String file path, the load-side counterpart of usmtScanProgressLogPath.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.String, "File path to the USMT loadstate progress log", ConfigurationKeyCategory.MigrationAndProvisioning)]
        public const string UsmtLoadProgressLogPath = "usmtLoadProgressLogPath";

        /// <summary>
        /// Integer count of attempts.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Integer, "Number of attempts to enable WinRE", ConfigurationKeyCategory.MigrationAndProvisioning)]
        public const string WinReInstallAttempts = "winReInstallAttempts";

        /// <summary>Sysprep commands that will be executed during the Cleanup phase in Migration/Provisioning</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Sysprep commands that will be executed during the Cleanup phase in Migration/Provisioning", ConfigurationKeyCategory.MigrationAndProvisioning)]
        public const string CleanupSysprepCommands = "cleanupSysprepCommands";

        /// <summary>Sysprep commands that will be executed during the Generalize phase in Migration/Provisioning</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Sysprep commands that will be executed during the Generalize phase in Migration/Provisioning", ConfigurationKeyCategory.MigrationAndProvisioning)]
        public const string GeneralizeSysprepCommands = "generalizeSysprepCommands";

        /// <summary>Sysprep commands that will be executed during the Specialize phase in Migration/Provisioning</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Sysprep commands that will be executed during the Specialize phase in Migration/Provisioning", ConfigurationKeyCategory.MigrationAndProvisioning)]
        public const string SpecializeSysprepCommands = "specializeSysprepCommands";

        /// <summary>Sysprep commands that will be executed during the Cleanup phase in Migration/Provisioning</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Sysprep commands that will be executed during the Cleanup phase in Migration/Provisioning", ConfigurationKeyCategory.MigrationAndProvisioning)]
        public const string CleanupSysprepCommands7And8 = "cleanupSysprepCommands7And8";

        /// <summary>Sysprep commands that will be executed during the Generalize phase in Migration/Provisioning</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Sysprep commands that will be executed during the Generalize phase in Migration/Provisioning", ConfigurationKeyCategory.MigrationAndProvisioning)]
        public const string GeneralizeSysprepCommands7And8 = "generalizeSysprepCommands7And8";

        /// <summary>Sysprep commands that will be executed during the Specialize phase in Migration/Provisioning</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Sysprep commands that will be executed during the Specialize phase in Migration/Provisioning", ConfigurationKeyCategory.MigrationAndProvisioning)]
        public const string SpecializeSysprepCommands7And8 = "specializeSysprepCommands7And8";

        /// <summary>Sysprep commands that will be executed during the Cleanup phase in Migration/Provisioning to XP based systems</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Sysprep commands that will be executed during the Cleanup phase in Migration/Provisioning to XP based systems", ConfigurationKeyCategory.MigrationAndProvisioning)]
        public const string CleanupSysprepCommandsXp = "cleanupSysprepCommandsXp";

        /// <summary>Sysprep commands that will be executed during the Generalize phase in Migration/Provisioning to XP based systems</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Sysprep commands that will be executed during the Generalize phase in Migration/Provisioning to XP based systems", ConfigurationKeyCategory.MigrationAndProvisioning)]
        public const string GeneralizeSysprepCommandsXp = "generalizeSysprepCommandsXp";

        /// <summary>Sysprep commands that will be executed during the Specialize phase in Migration/Provisioning to XP based systems</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Sysprep commands that will be executed during the Specialize phase in Migration/Provisioning to XP based systems", ConfigurationKeyCategory.MigrationAndProvisioning)]
        public const string SpecializeSysprepCommandsXp = "specializeSysprepCommandsXp";

        /// <summary>Sysprep commands that will be executed during prepare upload on reference machines</summary>
        [ConfigurationKey(ConfigurationKeyType.MultiString, "Sysprep commands that will be executed during prepare upload on reference machines", ConfigurationKeyCategory.MigrationAndProvisioning)]
        public const string PrepareUploadSysprepCommands = "prepareUploadSysprepCommands";

        /// <summary>Whether Mirage should attempt to rebuild the BCD, for migration/provisioning/restore operations only</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Whether Mirage should attempt to rebuild the BCD, for migration/provisioning/restore operations only", ConfigurationKeyCategory.MigrationAndProvisioning)]
        public const string BcdRebuildSupport = "bcdRebuildSupport";

        #endregion Migration/Provisioning

        #region Power

        /// <summary>Prevent system sleep on reference machine upload</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Prevent system sleep on reference machine upload", ConfigurationKeyCategory.Power)]
        public const string PreventSleepOnRefMachineUpload = "preventSleepOnRefMachineUpload";

        /// <summary>Prevent system sleep on restore</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Prevent system sleep on restore", ConfigurationKeyCategory.Power)]
        public const string PreventSleepOnRestore = "preventSleepOnRestore";

        /// <summary>Prevent system sleep on restore user data</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Prevent system sleep on restore user data", ConfigurationKeyCategory.Power)]
        public const string PreventSleepOnRestoreUserData = "preventSleepOnRestoreUserData";

        /// <summary>Prevent system sleep on migration</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Prevent system sleep on migration", ConfigurationKeyCategory.Power)]
        public const string PreventSleepOnMigration = "preventSleepOnMigration";

        /// <summary>Prevent system sleep on provisioning</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Prevent system sleep on provisioning", ConfigurationKeyCategory.Power)]
        public const string PreventSleepOnProvisioning = "preventSleepOnProvisioning";

        /// <summary>Prevent system sleep on rebase</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Prevent system sleep on rebase", ConfigurationKeyCategory.Power)]
        public const string PreventSleepOnRebase = "preventSleepOnRebase";

        /// <summary>Prevent system sleep on post reboot streaming</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Prevent system sleep on post reboot streaming", ConfigurationKeyCategory.Power)]
        public const string PreventSleepOnStreaming = "preventSleepOnStreaming";

        /// <summary>Prevent system sleep when applying driver library</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Prevent system sleep when applying driver library", ConfigurationKeyCategory.Power)]
        public const string PreventSleepOnSetDriverLibrary = "preventSleepOnSetDriverLibrary";

        /// <summary>Prevent system sleep on pending reboot streaming</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Prevent system sleep on pending reboot streaming", ConfigurationKeyCategory.Power)]
        public const string PreventSleepOnPendingRebootStreaming = "preventSleepOnPendingRebootStreaming";

        /// <summary>Prevent system sleep when taking a remote sysreport</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Prevent system sleep when taking a remote sysreport", ConfigurationKeyCategory.Power)]
        public const string PreventSleepOnSysreport = "preventSleepOnSysreport";

        /// <summary>Prevent system sleep when applying Base layers/App layers</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Prevent system sleep when applying Base layers/App layers", ConfigurationKeyCategory.Power)]
        public const string PreventSleepOnDownloadImage = "preventSleepOnDownloadImage";

        /// <summary>Prevent system sleep on post-reboot system setup</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Prevent system sleep on post-reboot system setup", ConfigurationKeyCategory.Power)]
        public const string PreventSleepOnIgnition = "preventSleepOnIgnition";

        /// <summary>Prevent system sleep on all uploads</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Prevent system sleep on all uploads", ConfigurationKeyCategory.Power)]
        public const string PreventSleepOnUpload = "preventSleepOnUpload";

        #endregion Power

        #region EFS

        /// <summary>
        /// Boolean key whose true value suppresses the action, so it is a negative flag.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "", ConfigurationKeyCategory.EFS)]
        public const string DoNotReEncryptEFSFiles = "doNotReEncryptEFSFiles";

        /// <summary>
        /// Boolean key in EFS with no description text in its attribute.
        /// </summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "", ConfigurationKeyCategory.EFS)]
        public const string PrefetchEfsOnRestoreUserData = "prefetchEfsOnRestoreUserData";

        #endregion EFS

        #region Experimental

        /// <summary>Instruct mirage to attempt and act according to a publish and remove packages</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "", ConfigurationKeyCategory.Experimental)]
        public const string LiveAppDeliverySupport = "liveAppDeliverySupport";

        /// <summary>Instruct mirage not to actually do the act of publish and remove</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "", ConfigurationKeyCategory.Experimental)]
        public const string LiveAppDryRunMode = "liveAppDryRunMode";

        /// <summary>If the feature is enabled and set to true, attempt to load layers from the local disk agent before streaming from the server</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "", ConfigurationKeyCategory.Experimental)]
        public const string UseLocalDiskAgentForLayers = "useLocalDiskAgentForLayers";

        /// <summary>Should use I/O priorities for throttling (instead of sleep intervals)</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Should use I/O priorities for throttling (instead of sleep intervals)", ConfigurationKeyCategory.Experimental)]
        public const string ThrottleUseIoPriorities = "throttleUseIoPriorities";

        /// <summary>Scan forever while offline, useful for triggering scan in WinPE (experimental)</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Scan forever while offline, useful for triggering scan in WinPE (experimental)", ConfigurationKeyCategory.Experimental)]
        public const string ScanForeverWhileOffline = "scanForeverWhileOffline";

        /// <summary>Don't upload if using battery power (experimental)</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "Don't upload if using battery power (experimental)", ConfigurationKeyCategory.Experimental)]
        public const string AvoidUploadOnBattery = "avoidUploadOnBattery";

        /// <summary>De-duplicate PST attachments (experimental)</summary>
        [ConfigurationKey(ConfigurationKeyType.Boolean, "De-duplicate PST attachments (experimental)", ConfigurationKeyCategory.Experimental)]
        public const string IntraPstDedup = "intraPstDedup";

        /// <summary>The path of an App Volumes App Stack to capture as a Mirage app layer (experimental)</summary>
        [ConfigurationKey(ConfigurationKeyType.String, "The path of an App Volumes App Stack to capture as a Mirage app layer (experimental)", ConfigurationKeyCategory.Experimental)]
        public const string AppStackDirForLayerCapture = "appStackDirForLayerCapture";

        #endregion Experimental

        #region VMwareFlex

        /// <summary>The path to be used when running the source VM ID extraction utility.</summary>
        [ConfigurationKey(ConfigurationKeyType.String, "Source VM ID extraction utility path", ConfigurationKeyCategory.VMwareFlex)]
        public const string SourceIdExtractionUtilityPath = "sourceIdExtractionUtilityPath";

        /// <summary>The arguments to be used when running the source VM ID extraction utility.</summary>
        [ConfigurationKey(ConfigurationKeyType.String, "Source VM ID extraction utility arguments", ConfigurationKeyCategory.VMwareFlex)]
        public const string SourceIdExtractionUtilityArguments = "sourceIdExtractionUtilityArguments";

        /// <summary>The path to be used when running the instance VM ID extraction utility.</summary>
        [ConfigurationKey(ConfigurationKeyType.String, "Instance VM ID extraction utility path", ConfigurationKeyCategory.VMwareFlex)]
        public const string InstanceIdExtractionUtilityPath = "instanceIdExtractionUtilityPath";

        /// <summary>The arguments to be used when running the instance VM ID extraction utility.</summary>
        [ConfigurationKey(ConfigurationKeyType.String, "Instance VM ID extraction utility arguments", ConfigurationKeyCategory.VMwareFlex)]
        public const string InstanceIdExtractionUtilityArguments = "instanceIdExtractionUtilityArguments";

        #endregion VMwareFlex

        #region BareMetal

        /// <summary>If a partition is smaller than this value it will be considered inappropriate for provisioning or restore.</summary>
        [ConfigurationKey(ConfigurationKeyType.Long, "Provisioning or restore will not be allowed to partitions under this size", ConfigurationKeyCategory.BareMetal)]
        public const string MinimumViableSystemPartitionSizeMB = "minimumViableSystemPartitionSizeMB";

        /// <summary>Minimum size for drive information to be collected</summary>
        [ConfigurationKey(ConfigurationKeyType.Long, "Minimum size for drive information to be collected", ConfigurationKeyCategory.BareMetal)]
        public const string CensusMinimumFixedDriveSizeInMB = "censusMinimumFixedDriveSizeInMB";

        #endregion

    }
}

/*
 * Holds the built-in fallback value for each desktop configuration key in one static table, built
 * when the type initializes, and lets callers enumerate the keys or look up a single value. Every
 * value is stored as text in whatever form its key uses, so booleans, counts, durations, sizes,
 * hex, decimals and semicolon-separated lists all reach callers unparsed. Converting a value is
 * left to whoever reads that key. An unknown key yields null instead of an error.
 */
using System;
using System.Collections.Generic;

namespace Ralsalia.Common.DesktopConfiguration
{
    /// <summary>
    /// Has only static members, so an instance carries nothing. Nothing in this class changes the
    /// table after it is built.
    /// </summary>
    public class ConfigurationDefaults
    {
        /// <summary>
        /// The collection initializer calls Add for each entry, so a repeated key throws
        /// ArgumentException during type initialization, and every later use of the class then
        /// fails with TypeInitializationException; keys must stay unique. Keys use the default
        /// case-sensitive comparer. Many values are lists joined with ';', and some items are ','
        /// pairs. Verbatim and escaped literals both produce single backslashes, and %name%
        /// placeholders are stored unexpanded. maxPauseIntervalMs, at 2592000000, exceeds
        /// Int32.MaxValue (2147483647) and needs a 64-bit parse.
        /// </summary>
        private static readonly Dictionary<string, string> defaults = new Dictionary<string, string>()   
        {
            { "maxDaysWithoutBackup", "7" },
            { "appStackDirForLayerCapture", "" },
            { "RunningAsCocatoCaptureTool", "false" },
            { "RunningCocatoPluginAsVirtualProcess", "true" },
            { "MangledPathInStagingArea", "c:\\ProgramData\\McAfee\\DLP\\Agent" + ";" + 
                                          "c:\\Program Files\\McAfee\\DLP\\Agent" + ";" +
                                          "c:\\Program Files (x86)\\McAfee\\DLP\\Agent" },
            { "intraPstDedup", "false" },
            { "throttleUseIoPriorities", "false" },
            { "usePersistentVssForScan", "true" },
            { "throttleRestoreOperations", "false" },
            { "useLocalDiskAgentForLayers", "false" },
            { "forceGarbageCollection", "true" },
            { "log4NetMaxSizeRollBackups", "9" },
            { "log4NetMaximumFileSize", "20MB" },
            { "dataProtectionEnabled", "true" },
            { "enableCredentialProvider", "true" },
            { "streamingSafeList", @"%windir%\explorer.exe" },
            { "streamingFailList", @"%windir%\System32\SearchProtocolHost.exe" },
            { "peFileTypes", "exe;dll;ini;config;manifest;cfg;ax;tlb;ocx;olb;sys;acl;cpl" },
            { "winxpSafeDownloadExtensions", "jpg;jpeg;jfif;tiff;tif;gif;png;bmp;wmf;emf;zip;exe;cab" },
            { "win7SafeDownloadExtensions", "zip;exe;cab" },
            { "maxCapsuleNumber", "5" },
            { "maxUpgradeLogs", "30" },
            { "maxUpgradeBundles", "2" },
            { "maxAgentManifestsLogged", "29" },
            { "miniDumpType", "0x0FFFFFFF" },
            { "DiskSizeThreshold", "1073741824" }, // 1 GB
            { "takeVssTimeoutMs", "1800000" } /* 30 min */,
            { "cancelVssTimeoutMs", "60000" } /* 1 min */,
            { "reconnectIntervalMs", "60000" } /* 1 min */,
            { "rejectedContainerReconnectIntervalMs", "900000" } /* 15 min */,
            { "pvdNotAssignedReconnectIntervalMs", "60000" } /* 1 min */,
            { "shortReconnectIntervalMs", "1000" } /* 1 sec */,
            { "failureIntervalMs", "180000" } /* 3 min */,
            { "notEnoughDiskSpaceIntervalMs", "1800000" } /* 30 min */,
            { "vssFailureIntervalMs", "180000" } /* 3 min */,
            { "uploadBlockedIntervalMs", "900000" } /* 15 min */,
            { "forceUploadIntervalMs", "21600000" } /* 6 hours */,
            { "scanForeverWhileOffline", "false" },
            { "avoidUploadOnBattery", "false" },
            { "serverFailureRetryIntervalMs", "300000" } /* 5 min */,
            { "maxPauseIntervalMs", "2592000000" } /* 30 days */,
            { "bootSnoozeIntervalMs", "600000" } /* 10 min */,
            { "addRandomIntervalToBootSnooze", "false" },
            { "shutdownRetryIntervalMs", "600000" } /* 10 min */,
            { "vssFixThreshold", "10" },
            { "hintsCollectionIntervalAfterBoot", "180000" } /* 3 min */,
            { "hintsCollectionIntervalAfterLogin", "180000" } /* 3 min */,
            { "streamingFileSizeThreshold", "4097" },
            { "streamingEnabled", "true" },
            { "biUpdateScriptPath", @"Ralsalia\Mirage Service\post_bi_update.bat" },
            { "migrationScriptPath", @"Ralsalia\Mirage Service\post_migration.bat" },
            { "provisioningScriptPath", @"Ralsalia\Mirage Service\post_provisioning.bat" },
            { "serverAddress", "localhost" },
            { "bootNagTimeoutInSeconds", "900" } /* 15 min */,
            { "bootNagReminderInSeconds", "900" } /* 15 min */,
            { "taskbarRefreshInSeconds", "60" },
            { "numberOfRetriesToDeleteNetworkComponent", "5" },
            { "timeoutInstallNetworkComponentMs", "300000" }, /* 5 min */
            { "uploadManifestContentSanityCheckEnabled", "true" },
            { "uploadManifestContentSanityPaths", @"%windows%\system32;%windows%\system32\config;%windows%\system32\ntoskrnl.exe;%windows%\winsxs;%windows%\inf" },    
            { "throttleSleepTime", "2000" },
            { "throttleAwakeTime", "500" },
            { "throttleUserIdleTime", "30000" },
            { "throttlingMode", "1" },
            { "throttleDiskQueueEnabled", "true" },
            { "throttleDiskQueueThreshold", "7.0" },
            { "maxPersistedHints", "500000" },
            { "hintWindowSize", "10240" },                       
            { "forceHints", @"%systemvolume%\Boot\BOOTSTAT.DAT;%programdata%\Microsoft\Diagnosis\events00.rbs;" +
                            @"%programdata%\Microsoft\Diagnosis\events01.rbs;%programdata%\Microsoft\Diagnosis\events10.rbs;" +
                            @"%programdata%\Microsoft\Diagnosis\events11.rbs" },
            { "RootDevicesToClean", "COMPOSITE_BATTERY" },
            { "RootDevicesToValidate", "MEDIA;SMDRIVER;ACRONISDEVICES;*CM_RCDISPLAY;dmio;VMWARE;VNET;USB;MS_IRDAMINIPORT;" + 
                                       "WSIMDMP;BTW;VPCBUS;VMUSBCONNECTOR;SYSTEM;CITRIXDEVICES;DISPLAY;*TUNMP" },
            { "BusesNotToClean", "htree" },
            { "busCleanupBlackList", "modem;" + @"\driver\acpi_hal;acpi;rdpnp;rdpdd;vga;cdfs;fastfat;ntfs;udfs" },
            { "shouldNukeDisableCddb", "true" },
            { "bootHealerBlacklist", ""},
            { "linkedBootCriticalServices", "msahci:atapi" },
            { "criticalServicesToActivate", "msahci;iastorv;intelide;pciide;atapi;LSI_SAS" },
            { "criticalDeviceIdsSafeList", "*PNP0600" }, // Generic ATA Disk & Generic Storage Disk 
            { "classFilterWhiteList", "PxHelp20" },
            { "prePivotServicesToDisable", @"SRTSP;sr;KmxAMRT;ccSettings_{.+};PAVAGENTE;PavReport;PavAtScheduler;PavPrSrv" },
            { "mofsToRecover", @"%programfiles%\Microsoft SQL Server\100\Shared\sqlmgmproviderxpsp2up.mof" + ";" +
                               @"%programfiles%\Microsoft SQL Server\90\Shared\sqlmgmproviderxpsp2up.mof" },
            { "preUpgradeBalloonInterval", "5000" },
            { "showUpgradeBalloon", "true" },
            { "failureCounterFullScanThreshold", "3" },
            { "pnpQuietThresholdSeconds", "15" },
            { "pnpQuietMaxTimeoutSeconds", "1800" } /* 30 min */,
            { "pnpReenumerateMaxTimeoutSeconds", "180" } /* 3 min */,
            { "streamingPrioritiesEnabled", "true" },
            { "streamingWindowsPrefetchWeight", "1.0" },
            { "streamingLastModifiedWeight", "1.0" },
            { "streamingLastAccessWeight", "1.0" },
            { "streamingPathWeight", "1.0" },
            { "streamingOnDemandPriorityBoost", "200" },
            { "streamingLastModifiedIntervalMinutes", "10080" },
            { "streamingLastAccessIntervalMinutes", "10080" },
            { "streamingLastAccessMaxItems", "1000" },
            { "autoRebootMode", "2" },
            { "verificationThresholdInMinutes", "120" },
            { "maxVerifications", "3" },
            { "pendingRebootStreamingEnabled", "true" },
            { "verifyTrustEnabled", "true" },
            { "rebuildCatroot2Enabled", "true" },
            { "rebuildCatroot2TimeoutInSeconds", "300" },
            { "GuiUpdateIntervalMs", "1000" },
            { "AgentUpdateIntervalMs", "20000" },
            { "MachineInformationUpdateIntervalMs", "3600000" } /* 1 hour */,
            { "VssForceSystemProvider", "true" },
            { "SilentFileLevelRestoreShellUI", "false" },
            { "win7OemInfsToClean", "synpd.inf" },
            { "SnoozePerformanceCounters", "Process,Private Bytes;" +
                                            @"Process,IO Data Bytes/sec;" +
                                            @"Process,Page Faults/sec;" +
                                            @"Memory,Available MBytes;" +
                                            @"Memory,Committed Bytes;" +
                                            @"Processor,% Processor Time;" +
                                            @"LogicalDisk,Avg. Disk Queue Length;" +
                                            @".NET CLR Memory,# Total committed Bytes;" +
                                            @"Process,% Processor Time;" +
                                            @"Process,Working Set"
            },
            { "domainJoinDisabled", "false" },
            { "domainJoinRetries", "10" },
            { "domainJoinIntervalMs", "15000" },
            { "postScriptTimeoutInSeconds", "300" },
            { "usmtScriptTimeoutInSeconds", "10800" },
            { "crtPackageIdentifierRegex", "microsoft\\.vc" },
            { "pendingBootValidationsIntervalMs", "60000" } /* 1 min */,
            { "pendingBootValidationsEnabled", "true" },
            { "showBalloons", "true" },
            { "balloonsTimeoutInSeconds", "15" },
            { "showRestartRecommendationBalloon", "true" },
            { "hideTrayIcon", "false" },
            { "shortSnoozeInMinutes", "15" },
            { "mediumSnoozeInMinutes", "120" },
            { "longSnoozeInMinutes", "240" },
            { "nonInboxDrivers", "cdfdrv.inf;ctxsbx.inf" },
            { "commitScriptPath", "post_commit.bat" },
            { "postLayerScriptsSuffix", "post_layer_update_*.bat" },
            { "nonFatalVssErrors", "80042312;" +
                                   "80042317;" +
                                   "80042313;" +
                                   "80042314;" +
                                   "80042316;" +
                                   "80042319;" +
                                   "80042308"
            },
            { "nonRetriableDomainJoinErrors", "1058;2224;1326;5;50;87;740" },
            { "nonRetriableOfflineDomainJoinServerErrors", "87;50;2720;2721;2224;1326" },
            { "numberOfFailedFilesToReport", "10" },
            { "prefetchEfsOnRestoreUserData", "true" },
            { "maxStreamingBlockSeconds", Int32.MaxValue.ToString() },
            { "streamingRequestTimeoutSeconds", Int32.MaxValue.ToString() },
            { "nonFixedBusIds", "USBSTOR;sbp2port" },
            { "maxItemsInStreamingStatusForm", "10" }, /* items number */
            { "noBlockFileSizeThreshold", "10000000" }, // ~10MB
            { "noBlockFileExtensions", "pst" },
            { "useSslTransport", "false" },
            { "useSelfKitting", "false" },
            { "preventSleepOnRefMachineUpload", "true" },
            { "preventSleepOnRestore", "true" },
            { "preventSleepOnRestoreUserData", "true" },
            { "preventSleepOnMigration", "false" },
            { "preventSleepOnRebase", "true" },
            { "preventSleepOnStreaming", "false" },
            { "preventSleepOnSetDriverLibrary", "false" },
            { "preventSleepOnPendingRebootStreaming", "true" },
            { "preventSleepOnSysreport", "false" },
            { "preventSleepOnDownloadImage", "false" },
            { "preventSleepOnIgnition", "true" },
            { "preventSleepOnUpload", "false" },
            { "preventSleepOnProvisioning", "true" },
            { "doNotReEncryptEFSFiles", "false" },
            { "usmtScanProgressLogPath", "%temp%\\scan_progress.log" },
            { "usmtLoadProgressLogPath", "%temp%\\load_progress.log" },
            { "pnpWindowsNonXpTimeoutSeconds", "1800" },
            { "servicesToCheckInSysWow64", "iastor" },
            { "enableSignatureMap", "true" },
            { "vssDiskSpaceBalloonThresholdMs", "3600000" } /* 1 hour */,
            { "vssStorageQuota", "-1" },
            { "vssFixSingleOperationTimeoutInSeconds", "10" },
            { "compressDataDir", "false" },
            { "generalizeLocalSids", "false" },
            { "virtualDevicesHardwareIdsToInstall", "vmwvaudioin.inf,*VMWVAUDIOIN" + ";" +
                                                   @"vmwvaudio.inf,PNPB009" + ";" +
                                                   @"vmwvhub.inf,USB\vmwvhc"},
            { "pnpValidErrorStates", "14;22;25;26;29" },
            { "liveAppDeliverySupport", "false" },
            { "liveAppDryRunMode", "false" },
            { "softwareKeysToBringEntirelyFromBi", "Microsoft\\Windows\\CurrentVersion\\Component Based Servicing" + ";" +
                                                  @"Microsoft\Windows\CurrentVersion\SideBySide\Winners"},
            { "saveHivesOnShutdown", "false" },
            { "evictRedundantWinSxsPackages", "true" },
            { "evictRedundantWinSxsFiles", "true" },
            { "driverStoreUtilTimeoutInSeconds", "7200" },
            { "takePersistentVssOnShutdown", "false" },
            { "bcdRebuildSupport", "true" },
            { "winReInstallAttempts", "2" },
            { "prepareUploadSysprepCommands", "" },
            { "generalizeSysprepCommands", "msdtcprx.dll,SysPrepDtcGeneralize" + ";" +
                                            "wer.dll,WerSysprepGeneralize" + ";" +
                                            "spwinsat.dll,Sysprep_Clean_WinSAT" + ";" +
                                            "nlmsprep.dll,NetworkListManager_Generalize" + ";" +
                                            "winshfhc.dll,MRTComponent_Generalize" + ";" +
                                            "iesysprep.dll,Sysprep_Generalize_IE" + ";" +
                                            "sqmapi.dll,SqmSysprepGeneralize" },
            { "specializeSysprepCommands", "msdtcprx.dll,SysPrepDtcSpecialize" + ";" +
                                            "wer.dll,WerSysprepSpecialize" + ";" +
                                            "powrprof.dll,PowerCustomizePlatformPowerSettings" + ";" +
                                            "iesysprep.dll,Sysprep_Specialize_IE" + ";" +
                                            "fthsvc.dll,FthSysprepSpecialize" + ";" +
                                            "radardt.dll,RdrSysprepSpecialize" + ";" +
                                            "catsrvut.dll,SysprepComplus" + ";" +
                                            "scecli.dll,SceSysPrep" + ";" +
                                            "sqmapi.dll,SqmSysprepSpecialize" },
            { "cleanupSysprepCommands", "drmv2clt.dll,Sysprep" + ";" +
                                      "iesysprep.dll,Sysprep_Cleanup_IE" + ";" +
                                      "sysmain.dll,PfSvSysprepCleanup" + ";" +
                                      "sqmapi.dll,SqmSysprepCleanup" },
            { "generalizeSysprepCommands7And8", "msdtcprx.dll,SysPrepDtcGeneralize" + ";" +
                                                "wer.dll,WerSysprepGeneralize" + ";" +
                                                "spwinsat.dll,Sysprep_Clean_WinSAT" + ";" +
                                                "nlmsprep.dll,NetworkListManager_Generalize" + ";" +
                                                "winshfhc.dll,MRTComponent_Generalize" + ";" +
                                                "aecache.dll,Sysprep_Clean_AECache" + ";" +
                                                "iesysprep.dll,Sysprep_Generalize_IE" + ";" +
                                                "sqmapi.dll,SqmSysprepGeneralize" },
            { "specializeSysprepCommands7And8", "msdtcprx.dll,SysPrepDtcSpecialize" + ";" +
                                                "wer.dll,WerSysprepSpecialize" + ";" +
                                                "powrprof.dll,PowerCustomizePlatformPowerSettings" + ";" +
                                                "iesysprep.dll,Sysprep_Specialize_IE" + ";" +
                                                "fthsvc.dll,FthSysprepSpecialize" + ";" +
                                                "radardt.dll,RdrSysprepSpecialize" + ";" +
                                                "catsrvut.dll,SysprepComplus" + ";" +
                                                "scecli.dll,SceSysPrep" + ";" +
                                                "sqmapi.dll,SqmSysprepSpecialize" },
            { "cleanupSysprepCommands7And8", "drmv2clt.dll,Sysprep" + ";" +
                                            "iesysprep.dll,Sysprep_Cleanup_IE" + ";" +
                                            "sysmain.dll,PfSvSysprepCleanup" + ";" +
                                            "sqmapi.dll,SqmSysprepCleanup" },
            { "generalizeSysprepCommandsXp", "" },
            { "specializeSysprepCommandsXp", "catsrvut.dll,SysprepComplus" + ";" +
                                              "scecli.dll,SceSysPrep" },
            { "cleanupSysprepCommandsXp", "" },
            { "branchReflectorAnomaliesMonitoringEnabled", "true" },
            { "branchReflectorAnomaliesMonitoredIntervalInMinutes", "360" },
            { "branchReflectorAbsentEventThreshold", "5" },
            { "branchReflectorBusyEventThreshold", "80" },
            { "branchReflectorCachingEventThreshold", "80" },
            { "branchReflectorAnomaliesNagIntervalInMinutes", "60" },
            { "sourceIdExtractionUtilityPath", @"%ProgramFiles%\VMware\VMware Tools\vmtoolsd.exe" },
            { "sourceIdExtractionUtilityArguments", "--cmd \"info-get guestinfo.sourceVMID\"" },
            { "instanceIdExtractionUtilityPath", @"%ProgramFiles%\VMware\VMware Tools\vmtoolsd.exe" },
            { "instanceIdExtractionUtilityArguments", "--cmd \"info-get guestinfo.instanceVMID\"" },
            { "vssCriticalWritersGuid", "{D61D61C8-D73A-4EEE-8CDD-F6F9786B7124};"
                                        + "{AFBAB4A2-367D-4D15-A586-71DBB18F8485};"
                                        + "{542DA469-D3E1-473C-9F4F-7847F01FC64F};"
                                        + "{A6AD56C2-B509-4E6C-BB19-49D8F43532F0};"
                                        + "{F2436E37-09F5-41AF-9B2A-4CA2435DBFD5}"},
            { "upgradeServiceAttemptIntervalInSeconds", "180" },
            { "performRearm", "false" },
            { "minimumViableSystemPartitionSizeMB", "10240" },
            { "censusMinimumFixedDriveSizeInMB", "512" },
            { "webAccessOptionEnabled", "true" },
            { "isRebranded", "false" },
            { "brand", "Mirage" }
        };

        /// <summary>
        /// Returns the dictionary's live key collection rather than a copy. Callers cannot modify
        /// it, it lists each key once, and its order follows Dictionary internals, which nothing
        /// here promises to keep.
        /// </summary>
        public static IEnumerable<string> GetKeys()
        {
            return defaults.Keys;
        }

        /// <summary>
        /// Returns the default text for a key, or null when the key is not in the table. A key
        /// defined with an empty value returns that empty string, not null, so callers can tell the
        /// two cases apart. Example: "maxDaysWithoutBackup" gives "7", while "MaxDaysWithoutBackup"
        /// gives null because the lookup is case-sensitive. A null key makes ContainsKey throw
        /// ArgumentNullException.
        /// </summary>
        public static string GetConfigString(string key)
        {
            // ContainsKey followed by the indexer performs two lookups; because the table does not
            // change after initialization, the key cannot disappear between them.
            return defaults.ContainsKey(key) ? defaults[key] : null;
        }
    }
}

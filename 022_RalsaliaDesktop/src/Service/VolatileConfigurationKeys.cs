/*
 * Holds 77 string constants naming configuration entries. Because they are const, each value is
 * copied into calling assemblies at compile time, so a changed value takes effect only in callers
 * that are rebuilt.
 */
namespace Ralsalia.Desktop.Service
{
    public static class VolatileConfigurationKeys
    {
        /// <summary>
        /// All 77 values are distinct, even when compared without regard to case, so two constants
        /// never produce the same key; a new constant must keep that property.
        /// </summary>
        public const string VirtualDevicesToInstallValueName = "VirtualDevicesToInstall";
        /// <summary>
        /// The string value, not the identifier, is the key. Identifiers ending in ValueName drop
        /// that suffix from their value, so LastUploadTicksValueName is "LastUploadTicks".
        /// </summary>
        public const string LastUploadTicksValueName = "LastUploadTicks";
        public const string LastUploadSnapshotTicksValueName = "LastUploadSnapshotTicks";
        public const string LastFullUploadTicksValueName = "LastFullUploadTicks";
        public const string LastScanTicksValueName = "LastScanTicks";
        /// <summary>
        /// Here the value also drops Config, giving FullScan; LightScan and Unclean follow the same
        /// pattern.
        /// </summary>
        public const string FullScanConfigValueName = "FullScan"; 
        public const string LightScanConfigValueName = "LightScan";
        public const string UncleanConfigValueName = "Unclean";
        public const string AfterBootValueName = "AfterBoot";
        public const string NeedBootValueName = "NeedBoot";
        public const string UpgradedValueName = "Upgraded";
        public const string ContainerIdValueName = "ContainerId";
        public const string ServerIdValueName = "ServerId";
        public const string CommitBaseImageValueName = "CommitBaseImage";
        public const string CommitRestoreValueName = "CommitRestore";
        public const string CommitDriverLibraryValueName = "CommitDriverLibrary";
        public const string RunPostCommitScriptValueName = "RunPostCommitScript";
        /// <summary>
        /// Values can be shorter than the identifier: RunPostBIScriptValueName is RunPostBI and
        /// RunPostAppLayerScriptValueName is RunPostAppLayer, both without Script.
        /// </summary>
        public const string RunPostBIScriptValueName = "RunPostBI";
        public const string RunPostAppLayerScriptValueName = "RunPostAppLayer";
        public const string RunPostMigrationScriptValueName = "RunPostMigration";        
        public const string NextCommitOperationValueName = "NextCommitOperation";        
        public const string LastOsVersionValueName = "LastOsVersion";
        public const string RelaxPnpValueName = "RelaxPnp";
        public const string CheckCatrootValueName = "CheckCatroot";
        public const string LastLoggedOnUserValueName = "LastLoggedOnUser";
        public const string LastLoggedOnGroupsValueName = "LastLoggedOnGroups";
        public const string LastComputerGroupsValueName = "LastComputerGroups";        
        /// <summary>
        /// Ends in Value rather than ValueName, and its value is SkipBoot.
        /// </summary>
        public const string SkipBootValue = "SkipBoot";
        /// <summary>
        /// Stored as MachineId, which is also the start of the MachineIdPrep values below; the
        /// strings are still distinct, but a lookup by prefix would match them together.
        /// </summary>
        public const string MachineIdentifierValueName = "MachineId";
        public const string FailureCounterValueName = "FailureCounter";
        public const string UserDefinedDriverStoreValueName = "UserDefinedDriverStore";
        public const string PersistedAnnouncementDetailsValueName = "PersistedAnnouncementDetails";
        public const string PersistedAnnouncementValueName = "PersistedAnnouncement";
        public const string WebAccessUrlValueName = "WebAccessUrl";
        /// <summary>
        /// From here on most identifiers equal their values exactly, with no suffix. The exceptions
        /// are FinishMigrationValue, FinishMachineIdValue, WasVssFixedRegValueName and the three
        /// ValueName entries after it.
        /// </summary>
        public const string NeedWbemRepositoryRestore = "NeedWbemRepositoryRestore";
        public const string NeedFusionMerge = "NeedFusionMerge";
        public const string NeedOnlineDeviceInstallation = "NeedOnlineDeviceInstallation";
        public const string NeedMshelpMerge = "NeedMshelpMerge";
        public const string NeedOfficeLicenseInstall = "NeedOfficeLicenseInstall";
        public const string InstallOfficeLicenseOnSecondBoot = "InstallOfficeLicenseOnSecondBoot";
        public const string NeedSccmReset = "NeedSccmReset";
        public const string NeedBcdRebuild = "NeedBcdRebuild";
        public const string FinishMigrationValue = "FinishMigration";
        public const string RemainingInstallWinReAttempts = "RemainingInstallWinReAttempts";
        public const string OldSystemFolder = "OldSystemFolder";
        public const string NeedRearmWindows = "NeedRearmWindows";
        public const string FinishMachineIdValue = "FinishMachineId";
        public const string UsmtRetryAlreadyRequested = "UsmtRetryAlreadyRequested";
        public const string WinOsMigrationRunUsmt = "WinOsMigrationRunUsmt";
        public const string WinOsMigrationCvdProfilesDir = "WinOsMigrationCvdProfilesDir";
        public const string UsmtPostBootExperienceSet = "UsmtPostBootExperienceSet";
        /// <summary>
        /// The MachineIdPrep constants form a group of seven with a shared prefix, and each value
        /// equals its identifier.
        /// </summary>
        public const string MachineIdPrepUsername = "MachineIdPrepUsername";
        public const string MachineIdPrepPassword = "MachineIdPrepPassword";
        public const string MachineIdPrepDomain = "MachineIdPrepDomain";
        public const string MachineIdPrepOU = "MachineIdPrepOU";
        public const string MachineIdPrepIsDomain = "MachineIdPrepIsDomain";
        public const string MachineIdPrepNeedsUnjoin = "MachineIdPrepNeedsUnjoin";
        public const string MachineIdPrepOfflineDomainJoinFlag = "MachineIdPrepOfflineDomainJoinFlag";
        public const string CaptiveUsername = "CaptiveUsername";        
        public const string StoredWarmupBaseLayer = "StoredWarmupBaseLayer";
        public const string StoredWarmupAppLayers = "StoredWarmupAppLayers";
        public const string NeedToCopyMirageInfDir = "NeedToCopyMirageInfDir";
        public const string CrtPackagesToInstall = "CrtPackagesToInstall";
        public const string CrtPoliciesToInstall = "CrtPoliciesToInstall";
        public const string RecordingLayer = "RecordingLayer";        
        public const string WasVssFixedRegValueName = "WasVssFixed";
        /// <summary>
        /// LocalContainerId differs from ContainerId only by its prefix, so the two are separate
        /// keys.
        /// </summary>
        public const string LocalContainerIdValueName = "LocalContainerId";
        public const string LastBiosValueName = "LastBios";
        public const string LastUuidValueName = "LastUuid";
        public const string DriverBundleUploaded = "DriverBundleUploaded";
        public const string BadDeviceReinstallNeeded = "BadDeviceReinstallNeeded";
        public const string LastPreShutdownPersistentVssSnapshotId = "LastPreShutdownPersistentVssSnapshotId";
        public const string LastScanPersistentVssSnapshotDescriptor = "LastScanPersistentVssSnapshotDescriptor";
        /// <summary>
        /// Shares its name with the UploadType enum in this namespace. Inside this class the simple
        /// name UploadType binds to this constant, so code here that needs the enum must qualify
        /// it.
        /// </summary>
        public const string UploadType = "UploadType";        
        public const string BareMetalEnvironmentReady = "BareMetalEnvironmentReady";
        public const string HideNotificationTrayIcon = "HideNotificationTrayIcon";
        public const string CheckedTlsProtocol = "CheckedTlsProtocol";
    }    
}

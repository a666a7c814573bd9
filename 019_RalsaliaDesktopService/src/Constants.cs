/*
 * Holds compile-time names and values shared across the service. These include capsule and CVD
 * object file names, names for temporarily loaded registry hives, registry and WMI paths, script
 * patterns, log appender names, and time and size unit factors. Many constants are composed from
 * others at compile time, for example DriverRegistryPath from FilterDriverName and the CVD object
 * names from one prefix. The arrays and object values are static readonly fields rather than
 * consts.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using Ralsalia.Common.FileSystem;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Const values are inlined into each caller when it is compiled, so changing one here needs
    /// every assembly that uses it to be rebuilt.
    /// </summary>
    public class Constants
    {
        // Capsule names
        public const string LastAgentUploadManifestPrefix = "AgentUpload";
        public const string CapsulePrefix = "Capsule";
        public const string LastPolicyFileName = "LastPolicy";
        public const string SignatureMapFileName = "SignatureMap.bin";
        public const string SignatureMapBlacklistFileName = "SignatureMapBlacklist.bin";
        /// <summary>
        /// This is the shared prefix of the CVD object names below. LastCharacteristicsFileName
        /// becomes "CVDObject-Characteristics.xml" and LastBiMacrosFileName becomes
        /// "CVDObject-BiMacros"; only Characteristics and Macros carry ".xml".
        /// </summary>
        public const string LastCvdObjectPrefix = "CVDObject-";
        public const string LastStaticMinimalSetFileName = LastCvdObjectPrefix + "StaticMinimalSet";
        public const string LastBiMacrosFileName = LastCvdObjectPrefix + "BiMacros";
        public const string LastCvdMacrosFileName = LastCvdObjectPrefix + "CvdMacros";
        public const string LastHardLinkStoreFileName = LastCvdObjectPrefix + "HardLinkStore";
        public const string LastBiHardLinkStoreFileName = LastCvdObjectPrefix + "BiHardLinkStore";
        public const string LastCharacteristicsFileName = LastCvdObjectPrefix + "Characteristics.xml";
        public const string LastMacrosFileName = LastCvdObjectPrefix + "Macros.xml";
        public const string FutureHardLinkStoreFileName = "FutureHardLinkStore.xml";
        public const string ContainerCharacteristicsSubfolder = "ContainerCharacteristics";

        /// <summary>
        /// These also take the CVD object prefix, giving "CVDObject-MachineInventory",
        /// "CVDObject-BiMachineInventory" and "CVDObject-DllProductIds".
        /// </summary>
        public const string LastMachineInventoryFileName = LastCvdObjectPrefix + "MachineInventory";
        public const string LastBiMachineInventoryFileName = LastCvdObjectPrefix + "BiMachineInventory";
        public const string LastDllProductIdsFileName = LastCvdObjectPrefix + "DllProductIds";

        /// <summary>
        /// Resolves to "CVDObject-CertificateBundle".
        /// </summary>
        public const string LastCertificateBundleFileName = LastCvdObjectPrefix + "CertificateBundle";
        // Hardlinks
        public const string HardlinksCapsuleSubFolder = "HardLinkStores";

        /// <summary>
        /// ".Temp" differs from TempFilenamePostfix (".tmp") further down, so matching on one does
        /// not find names built with the other.
        /// </summary>
        public const string TempSuffix = ".Temp";
        public const string CvdStagingAreaDirName = "CVD";
        public const string DriverLibraryStagingAreaDirName = "DriverLibrary";
        public const string WindowsOldFolder = "Windows.Old";
        public const string WindowsOldTempFolder = "Window.Old.Tmp";

        /// <summary>
        /// Each suffix starts with a dot so it appends straight to a hive file name; for example
        /// "system" + HiveOrigSuffix gives "system.Orig".
        /// </summary>
        public const string HiveTotalNewBISuffix = ".New";
        public const string HiveTotalOldBISuffix = ".Old";
        public const string HiveTotalChangesetSuffix = ".Changeset";
        public const string HiveOrigSuffix = ".Orig";
        public const string HiveMergedSuffix = ".Merged";
        public const string HiveLocalSuffix = ".Local";
        public const string HiveMCleanupSuffix = ".MCleanup";

        public const uint RegistryPriority = 1;

        /// <summary>
        /// ServiceName is also the last segment of ServiceRegistryPath, so renaming it moves that
        /// registry path as well.
        /// </summary>
        public const string ServiceName = "Ralsalia Mirage Desktop Service";
        /// <summary>
        /// Feeds both DriverRegistryPath and DriverRegistrySuffix.
        /// </summary>
        public const string FilterDriverName = "Mirage";

        /// <summary>
        /// A verbatim string with one leading backslash, ready to append to a directory path.
        /// </summary>
        public const string SystemHiveSuffix = @"\system";

        /// <summary>
        /// Ten of these key names appear verbatim in MirageHiveKeyPaths; the shutdown, subtract,
        /// cocato and ephemeral names do not.
        /// </summary>
        public const string TempSystemHiveKey = "MirageSystem";
        public const string TempSoftwareHiveKey = "MirageSoftware";
        public const string TempShutdownSystemHiveKey = "MirageShutdownSystem";
        public const string TempShutdownSoftwareHiveKey = "MirageShutdownSoftware";
        public const string TempOrigSystemHiveKey = "MirageOldSystem";
        public const string TempOrigSoftwareHiveKey = "MirageOldSoftware";
        public const string TempOldBiSystemHiveKey = "MirageOldBiSystem";
        public const string TempNewBiSystemHiveKey = "MirageNewBiSystem";
        public const string TempNewBiSoftwareHiveKey = "MirageNewBiSoftware";
        public const string TempChangesetSystemHiveKey = "MirageChangesetSystem";
        public const string TempChangesetSoftwareHiveKey = "MirageChangesetSoftware";
        /// <summary>
        /// Each of these five prefixes is joined with a hive name in MirageHiveKeyPaths, for
        /// example "MirageRegistryPatch" + "system".
        /// </summary>
        public const string TempRegistryPatchKey = "MirageRegistryPatch";
        public const string TempRegistryChangesetKey = "MirageRegistryChangeset";
        public const string TempRegistryTargetKey = "MirageRegistryTarget";
        public const string TempRegistryOriginalKey = "MirageRegistryOriginal";
        public const string TempRegistryOldKey = "MirageRegistryOld";
        public const string TempSubtractHiveKey = "MirageSubtract";
        public const string TempSubtractOldKey = "MirageOldSubtract";
        public const string TempCocatoHiveKey = "MirageCocato";
        /// <summary>
        /// These two are short prefixes ending in a hyphen, unlike the key names around them.
        /// </summary>
        public const string PreCocatoCapturePrefix = "pre-";
        public const string PostCocatoCapturePrefix = "post-";
        public const string TempOfflineSystemKey = "MirageOfflineSystemKey";
        public const string TempValidateUploadHives = "MirageEphemeralHive";

        public const string SoftwareKey = "SOFTWARE";

        /// <summary>
        /// Resolves to "SYSTEM\CurrentControlSet\Services\Mirage". The suffix form drops the
        /// "SYSTEM\CurrentControlSet\" part and gives "Services\Mirage".
        /// </summary>
        public const string DriverRegistryPath = "SYSTEM\\CurrentControlSet\\Services\\" + FilterDriverName;
        public const string DriverRegistrySuffix = "Services\\" + FilterDriverName;
        public const string StreamingModeBlockRegistryValueName = "StreamingModeBlock";

        /// <summary>
        /// Built from the display service name, so it resolves to
        /// "SYSTEM\CurrentControlSet\Services\Ralsalia Mirage Desktop Service".
        /// </summary>
        public const string ServiceRegistryPath = "SYSTEM\\CurrentControlSet\\Services\\" + ServiceName;

        public const string NetworkComponentAdd = "Network Component Add";
        public const string NetworkComponentDelete = "Network Component Delete";

        // NTDLL.DLL
        // No resource file suitable, using string literal with assumptions comment.
        [SuppressMessage("Microsoft.Design", "CA1508:AvoidDeadConditionalCode", Justification = "Suppressed so we can assume \\system32 directory on script.")]
        [SystemFileAssumption("")]
        [SysWow64FileAssumption("")]
        public const string NtDllDll = "ntdll.dll";
        [SystemFileAssumption("")]
        public const string SmssExe = "smss.exe";
        [SystemFileAssumption("")]
        public const string ApiSetSchemaDll = "apisetschema.dll";
        /// <summary>
        /// Three entries reuse constants above and "pivot.exe" is a literal; the SysWow64 list
        /// holds ntdll.dll alone. Both fields are readonly references, but their elements stay
        /// writable and are shared by every user.
        /// </summary>
        public static readonly string[] IrreplaceableSystemFiles = { NtDllDll, SmssExe, ApiSetSchemaDll, "pivot.exe" };
        public static readonly string[] IrreplaceableSystemFilesSysWow64 = { NtDllDll };

        /// <summary>
        /// The first form includes "autocheck". The second is the bare "pivot", matching the base
        /// name of "pivot.exe" in IrreplaceableSystemFiles.
        /// </summary>
        public const string PivotBootExecuteName = "autocheck pivot";
        public const string PivotBootExecuteNameWithoutAutoCheck = "pivot";

        // FS Identifiers
        public static readonly FileSystemId VssFileSystemId = new FileSystemId(9001);
        public static readonly FileSystemId RealFileSystemId = new FileSystemId(9002);
        public static readonly FileSystemId StreamingAreaFileSystemId = new FileSystemId(9003);
        public static readonly FileSystemId FileRestoreAreaFileSystemId = new FileSystemId(9004);
        public static readonly FileSystemId PstFileSystemId = new FileSystemId(9005);

        /// <summary>
        /// A TimeSpan of -1 millisecond, the same value as Timeout.InfiniteTimeSpan, which
        /// TimeSpan-based waits in .NET treat as no timeout.
        /// </summary>
        public static readonly TimeSpan InfiniteTimeout = new TimeSpan(0, 0, 0, 0, -1);

        /// <summary>
        /// One millisecond is 1,000,000 ns, or 10,000 units of 100 ns. The second figure equals
        /// TimeSpan ticks per millisecond, so values built from it can be used as TimeSpan ticks.
        /// </summary>
        public const long MillsecondsInNanoseconds = 1000000;
        public const long MillsecondsInHundredNanoseconds = 10000;
        public const long MillisecondsInSecond = 1000;
        /// <summary>
        /// 10,000 × 1,000 × 60 gives 600,000,000 ticks per minute, typed ulong unlike its long
        /// siblings. SecondsInHundredNanoseconds comes to 10,000,000.
        /// </summary>
        public const ulong MinutesInHundredNanoseconds = MillsecondsInHundredNanoseconds * MillisecondsInSecond * 60;
        public const long SecondsInHundredNanoseconds = MillsecondsInHundredNanoseconds * MillisecondsInSecond;
        /// <summary>
        /// 30 × 1,000 × 10,000 gives 300,000,000 ticks, which is 30 seconds as a TimeSpan tick
        /// count.
        /// </summary>
        public const long thirtySecondsInTicks = 30 * MillisecondsInSecond * MillsecondsInHundredNanoseconds;

        public const string TempFilenamePostfix = ".tmp";

        /// <summary>
        /// These are literal strings, not built from the constants above. The first fifteen join
        /// the five TempRegistry*Key prefixes with "system", "software" and ".default". The last
        /// ten equal TempSystemHiveKey, TempSoftwareHiveKey, TempNewBiSoftwareHiveKey,
        /// TempOrigSystemHiveKey, TempOrigSoftwareHiveKey, TempNewBiSystemHiveKey,
        /// TempOldBiSystemHiveKey, TempChangesetSoftwareHiveKey, TempChangesetSystemHiveKey and
        /// TempOfflineSystemKey. Renaming any of those constants leaves this list unchanged.
        /// </summary>
        public static readonly string[] MirageHiveKeyPaths = {
            "MirageRegistryPatchsystem",
            "MirageRegistryChangesetsystem",
            "MirageRegistryTargetsystem",
            "MirageRegistryOriginalsystem",
            "MirageRegistryOldsystem",
            "MirageRegistryPatchsoftware",
            "MirageRegistryChangesetsoftware",
            "MirageRegistryTargetsoftware",
            "MirageRegistryOriginalsoftware",
            "MirageRegistryOldsoftware",
            "MirageRegistryPatch.default",
            "MirageRegistryChangeset.default",
            "MirageRegistryTarget.default",
            "MirageRegistryOriginal.default",
            "MirageRegistryOld.default",
            "MirageSystem",
            "MirageSoftware",
            "MirageNewBiSoftware",
            "MirageOldSystem",
            "MirageOldSoftware",
            "MirageNewBiSystem",
            "MirageOldBiSystem",
            "MirageChangesetSoftware",
            "MirageChangesetSystem",
            "MirageOfflineSystemKey"
        };

        public const string PerformanceCapsuleName = "PerformanceCounters";
        /// <summary>
        /// 1,000 ms, one second between counter queries.
        /// </summary>
        public const int CounterQueryIntervalMs = 1000;
        /// <summary>
        /// 60 × 60 × 1,000 gives 3,600,000 ms.
        /// </summary>
        public const int GoferAuthenticateTimeoutMs = 60 * 60 * 1000; // 1 hour

        public const int ProductIdLength = 32;
        /// <summary>
        /// Joined to SoftwareKey in UserDataKeyPath, giving
        /// "SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData". The same path without
        /// "SOFTWARE" is the first entry of SoftwareKeysForInstalledComponentCensus.
        /// </summary>
        public const string UserDataKeySuffix = "\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData";
        [LocalMachineRegistryKeyAssumption()]
        public const string UserDataKeyPath = SoftwareKey + UserDataKeySuffix;
        public const string ComponentsKeyName = "Components";
        public const string ManifestInCacheFileName = "manifest.bin";
        public const string BootBlockSubKey = "BootBlock";
        /// <summary>
        /// Uses ConfigurationKeySuffix, which is declared further down. That works because const
        /// values don't depend on declaration order. It resolves to "\Ralsalia\Mirage Desktop
        /// Service\BootBlock".
        /// </summary>
        public const string BootBlockSuffix = ConfigurationKeySuffix + @"\" + BootBlockSubKey;
        public const string BootBlockValue = "BootBlockEnabled";
        [SystemFileAssumption("")]
        public const string NtOsKrnl = "ntoskrnl.exe";

        /// <summary>
        /// The same three lowercase names appear, joined to prefixes, in MirageHiveKeyPaths.
        /// </summary>
        public static readonly string[] BaseImageHiveNames = {"default", "software", "system"};
        [SoftwareRegistryKeyAssumption()]
        public static readonly string[] SoftwareKeysForInstalledComponentCensus = {
            @"\Microsoft\Windows\CurrentVersion\Installer\UserData",
            @"\Microsoft\Windows\CurrentVersion\Uninstall",
            @"\Microsoft\Updates",
            @"\Wow6432Node\Microsoft\Updates",
            @"\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            @"\Microsoft\Windows\CurrentVersion\SideBySide\Winners",
            @"\Microsoft\Windows\CurrentVersion\component based servicing\PackagesPending",
            @"\Microsoft\Windows\CurrentVersion\component based servicing\DelayedPackages",
            @"\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\PackageRepository\Packages"
        };
        [SystemRegistryKeyAssumption("")]
        public static readonly string[] SystemKeysForInstalledComponentCensus = { "\\WPA" };

        public const int InvalidBaseImageId = 0;

        public const string ConfigurationRalsaliaKeyName = "Ralsalia";
        public const string ConfigurationMirageKeyName = "Mirage Desktop Service";
        /// <summary>
        /// Resolves to "\Ralsalia\Mirage Desktop Service" and is used by both ConfigurationKey and
        /// BootBlockSuffix.
        /// </summary>
        public const string ConfigurationKeySuffix = @"\" + ConfigurationRalsaliaKeyName + @"\" + ConfigurationMirageKeyName;
        /// <summary>
        /// Resolves to "SOFTWARE\Ralsalia\Mirage Desktop Service".
        /// </summary>
        public const string ConfigurationKey = "SOFTWARE" + ConfigurationKeySuffix;
        /// <summary>
        /// Lowercase, while the census paths spell it "Wow6432Node"; Windows registry key names are
        /// case-insensitive.
        /// </summary>
        public const string WowNodeKey = "wow6432node";
        public const string DebugConfigKey = "DebugConfig";

        [SoftwareRegistryKeyAssumption()]
        public const string DevicePathSuffix = "\\Microsoft\\Windows\\CurrentVersion";
        [SoftwareRegistryValueAssumption(DevicePathSuffix)]
        public const string DevicePathValue = "DevicePath";

        public const long NoSysreportToken = 0;
        public const string CScriptFileName = "cscript.exe";
        public const string SysreportScript = "sysreport_as_system.vbs";
        public const string MirageSysreportDir = "MirageSysreports";
        /// <summary>
        /// TimeSpan(2, 0, 0) is two hours.
        /// </summary>
        public static readonly TimeSpan SysreportTimeout = new TimeSpan(2, 0, 0);

        [WmiScopeAssumption()]
        public const string SecurityCenterScopeName = "\\\\localhost\\root\\SecurityCenter";
        [WmiScopeAssumption()]
        public const string SecurityCenter2ScopeName = "\\\\localhost\\root\\SecurityCenter2";
        [WmiClassAssumption(SecurityCenter2ScopeName)]
        public const string AntiVirusProductWmiClass = "AntiVirusProduct";
        [WmiClassAssumption(SecurityCenter2ScopeName)]
        public const string FirewallProductWmiClass = "FirewallProduct";
        [WmiClassAssumption(SecurityCenter2ScopeName)]
        public const string AntiSpywareProductWmiClass = "AntiSpywareProduct";
        public const string DisplayNameWmiProperty = "displayName";
        public const string ProductStateWmiProperty = "productState";
        public const string WmiNoInstances = "*No instances";

        public static readonly Guid AsrWriterGuid = new Guid("be000cbe-11fe-4426-9c58-531aa6355fc4");
        /// <summary>
        /// A Windows named pipe path; "\\.\" refers to the local machine.
        /// </summary>
        public const string CredentialProviderPipeName = @"\\.\pipe\MirageCredentialProvider";

        public const string MirageCommitOperationEnvironmentVarName = "MIRAGE_COMMIT_OPERATION";
        public const string MirageDesktopStateEnvironmentVarName = "MIRAGE_DESKTOP_STATE";

        public const string LegacyCustomActionsFolder = "customactions";
        public const string LegacyCustomActionsPostBiScriptName = "post_bi_update.bat";
        public const string LegacyCustomActionsPostMigrationScriptName = "post_migration.bat";

        /// <summary>
        /// KB and MB are doubles, so values built from them are doubles too. MaxCertificateBytes is
        /// 50 × 1,024 = 51,200, and comparing it with an integer size converts that size to double.
        /// </summary>
        public const double KB = 1024;
        public const double MB = KB * 1024;
        public const string PersonalCertificatesRelativePath = @"Microsoft\SystemCertificates\My\Certificates";
        public const double MaxCertificateBytes = 50 * KB;
        /// <summary>
        /// Relative, with no leading backslash, so it can be combined under another directory.
        /// </summary>
        public const string MirageProgramDataDirSuffix = @"Ralsalia\Mirage Service";
        public const string ScriptsDirEvictionName = "ScriptsEviction";
        public const string ReplacementScriptsDirName = "StagedScripts";
        // Mangled file names need to end with a specific string
        public const string DriverLibraryPostScriptPattern = "*_mirage_post_commit.bat";
        public const string DriverLibraryPreVssScriptPattern = "*_mirage_pre_vss.bat";
        public const string DriverLibraryPostPivotBareMetalScriptPattern = "*_mirage_post_pivot_bare_metal.bat";
        public const string DriverLibraryPreCommitScriptPattern = "*_mirage_pre_commit.bat";

        /// <summary>
        /// The full literal path equals ConfigurationKey + "\MirageTempEmptyKey" but is not built
        /// from ConfigurationKey, so edits to that key do not reach it.
        /// </summary>
        public const string MirageTempEmptyKey = @"SOFTWARE\Ralsalia\Mirage Desktop Service\MirageTempEmptyKey";

        public const string OfficeLicenseStatusFileName = "officeLicenseStatus.xml";

        // Files of signaturemap always begin by some constants data, currently of 4096 bytes
        public const long SignatureMapFileHeaderLength = 4096;

        [LocalMachineRegistryKeyAssumption()]
        public const string VolsnapKeyPath = @"SYSTEM\CurrentControlSet\Services\VolSnap";
        public const string VssStorageQuotaValueName = "MinDiffAreaFileSize";

        public const string VssFixDeletedRegistryPath = "SOFTWARE\\Microsoft\\EventSystem\\{26c409cc-ae86-11d1-b616-00805fc79216}\\Subscriptions";
        [ServiceNameAssumption()]
        public const string VssServiceName = "vss";
        [ServiceNameAssumption()]
        public const string SoftwareProviderServiceName = "swprv";
        // No resource file suitable, using string literal with assumptions comment.
        [SuppressMessage("Microsoft.Design", "CA1508:AvoidDeadConditionalCode", Justification="Suppresed so we can assume a System32 folder.")]
        [SystemFileAssumption("")]
        public const string VssvcExecutableName = "vssvc.exe";
        public const string VssvcArguments = "/register";
        /// <summary>
        /// 300 × 1,024 × 1,024 gives 314,572,800, which fits in uint.
        /// </summary>
        public const uint VssDefaultStorageQuota = 300 * 1024 * 1024; // 300MB

        // No resource file suitable, using string literal with assumptions comment.
        [SuppressMessage("Microsoft.Design", "CA1508:AvoidDeadConditionalCode", Justification = "Suppressed so we can assume \\system32 directory on script.")]
        [SystemDirAssumption("")]
        public const string DriverStoreSuffix = @"\DriverStore";
        public const string FileRepositorySuffix = @"\FileRepository";
        [SystemDirAssumption("")]
        public const string DriverStoreFileRepositorySuffix = DriverStoreSuffix + FileRepositorySuffix;
        [WindowsDirAssumption("")]
        public const string InfFolder = "inf";

        [SystemRegistryKeyAssumption("")]
        public const string SecureBootSuffix = @"\CurrentControlSet\Control\SecureBoot\State";
        [SystemRegistryValueAssumption(SecureBootSuffix)]
        public const string SecureBootValueName = "UEFISecureBootEnabled";

        [SoftwareRegistryKeyAssumption()]
        public const string ProductIdSuffix = "\\Microsoft\\Windows NT\\CurrentVersion";
        [SoftwareRegistryValueAssumption(ProductIdSuffix)]
        public const string ProductIdValueName = "ProductId";
        [SoftwareRegistryValueAssumption(ProductIdSuffix)]
        public const string BuildLabExValueName = "BuildLabEx";

        [SoftwareRegistryKeyAssumption()]
        public const string SystemProductsKeySuffix = @"\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";
        [SoftwareRegistryKeyAssumption()]
        public const string SystemComponentsKeySuffix = @"\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components";
        [SoftwareRegistryKeyAssumption()]
        public const string ClassesInstallerProductsKeySuffix = @"\Classes\Installer\Products";
        [SoftwareRegistryKeyAssumption()]
        public const string ClassesInstallerFeaturesKeySuffix = @"\Classes\Installer\Features";
        [SoftwareRegistryKeyAssumption()]
        public const string UninstallSuffix = @"\Microsoft\Windows\CurrentVersion\Uninstall";
        [SoftwareRegistryKeyAssumption()]
        public const string ClassesAsteriskKeySuffix = @"\Classes\*";

        [SoftwareRegistryKeyAssumption()]
        public const string UpgradeCodeInClassKeyPrefix = @"Classes\Installer\UpgradeCodes";
        // We apply the same method wix used to create our upgrade code, on the product id (retrieved from registry) and the upgrade code wix created.
        // We query for this key to find whether an installation of Mirage exists.
        public const string MirageUpgradeCode = "B71D62781145E3E4AA6A70F489103818";
        /// <summary>
        /// Places MirageUpgradeCode under the Installer UpgradeCodes path, also without a leading
        /// backslash or a "SOFTWARE" root.
        /// </summary>
        public const string MirageUpgradeCodeKey = @"Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\" + MirageUpgradeCode;

        public const string InstallProperties = "InstallProperties";
        public const string LocalPackage = "LocalPackage";
        public const string DisplayVersion = "DisplayVersion";

        /// <summary>
        /// A lowercase 'c'; DesiredFinalBootOsVolume names the same drive as a root path.
        /// </summary>
        public const char DesiredFinalBootOsDriveLetter = 'c';
        public const string DesiredFinalBootOsVolume = @"c:\"; //Default Windows installation drive
        /// <summary>
        /// Starts with a backslash and is all lowercase.
        /// </summary>
        public const string System32Suffix = @"\windows\system32";

        public const string ProgramDataSuffix = @"\ProgramData";

        public const string DesktopLogAppenderName = "RollingFileAppender";
        public const string DesktopMajorLogAppenderName = "MajorRollingFileAppender";
        public const string StreamingRollingFileAppenderName = "StreamingRollingFileAppender";
        public const string FailedFilesRollingFileAppenderName = "FailedFilesRollingFileAppender";
        public const string NetStatRollingFileAppenderName = "NetStatRollingFileAppender";
        public const string StatRollingFileAppenderName = "StatRollingFileAppender";

        public const string DesktopLogsDirName = "Logs";
        public const string BareMetalLogsDirName = "BareMetalLogs";
        public const string NtfsFileSystemName = "NTFS";

        public const string DriveLetterProperty = "DriveLetter";
        public const string SizeProperty = "Size";
        public const string PartitionNumberProperty = "PartitionNumber";
        public const string DiskNumberProperty = "DiskNumber";
 
        /// <summary>
        /// The NUL character, which lies outside the drive letter range.
        /// </summary>
        public const char NoDriveLetter = '\0';

        public const string MirageInfDirectory = "MirageInf";

        /// <summary>
        /// Ends with a backslash, so a file name can be appended directly.
        /// </summary>
        public const string MangledDirInStagingArea = "-mangled-\\";
        /// <summary>
        /// Relative paths without a leading backslash; the Office folders differ between the two
        /// releases (OFFICE14 versus Office15).
        /// </summary>
        public const string Office2010OSPPPath = @"Common Files\Microsoft Shared\OfficeSoftwareProtectionPlatform\OSPPREARM.EXE";
        public const string Office2013OSPPPath = @"Microsoft Office\Office15\ospp.vbs";
        public const string Office2010LicenseDir = @"Common Files\Microsoft Shared\OFFICE14\Office Setup Controller";
        public const string Office2013LicenseDir = @"Common Files\Microsoft Shared\OFFICE15\Office Setup Controller";
        public const string OfficeLicenseFile = "SETUP.xml";
        /// <summary>
        /// The element and attribute that are read inside OfficeLicenseFile, "SETUP.xml".
        /// </summary>
        public const string OfficeLicenseKeyElementName = "PIDKEY";
        public const string OfficeLicenseKeyAttributeName = "Value";
    }
}

/*
 * Gathers the registry key paths, value names, file and folder names, wildcard masks, timeouts and
 * value lists that the program shares, as compile-time constants and static fields. Many strings
 * are built by concatenating earlier constants, so editing a base constant also changes every
 * constant derived from it. Path fragments come in two shapes: those beginning with a backslash
 * can be appended directly to a path string, while those without one need a separator first.
 * Static readonly arrays keep their reference fixed, but their elements can still be changed at
 * run time.
 */
using System;
using Ralsalia.Desktop.Tee;
using System.Collections.Generic;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Every member is const or static, so members are read through the type name and an instance
    /// would carry no data of its own.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// Both start with a backslash so they can be appended to a folder path as is: "X:\dir" +
        /// SystemHiveSuffix gives "X:\dir\system".
        /// </summary>
        public const string SystemHiveSuffix = @"\system";
        public const string SoftwareHiveSuffix = @"\software";
        /// <summary>
        /// The same word as SoftwareHiveSuffix without the leading backslash.
        /// </summary>
        public const string SoftwareHivePrefix = @"software";
        
        /// <summary>
        /// Bare folder names with no separator, unlike SystemHiveSuffix, so joining them to a
        /// directory needs a backslash or Path.Combine.
        /// </summary>
        [SystemDirAssumption("")]
        public const string CatrootSuffix = @"catroot";
        [SystemDirAssumption("")]
        public const string Catroot2Suffix = @"catroot2";
        [WindowsDirAssumption("")]
        public const string SoftwareDistributionSuffix = @"SoftwareDistribution";
        [WindowsDirAssumption("")]
        public const string ServicingSuffix = @"servicing";

        /// <summary>
        /// LocalSystemWithCtrlSetEnumHivePrefix is written out literally rather than built from
        /// LocalSystemWithCtrlSetHivePrefix and EnumKeySuffix, although its text equals their join
        /// with a backslash.
        /// </summary>
        public const string EnumKeySuffix = @"Enum";
        public const string LocalSystemWithCtrlSetEnumHivePrefix = @"System\CurrentControlSet\Enum";
        /// <summary>
        /// The attribute names System\CurrentControlSet as the parent, and these suffixes carry no
        /// leading backslash, unlike ClassesSuffix or ServicesSuffix further down.
        /// </summary>
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string DeviceClassesSuffix = @"Control\DeviceClasses";
        /// <summary>
        /// Its attribute names the Enum key itself as the parent, one level below the
        /// CurrentControlSet parent of the neighbouring suffixes.
        /// </summary>
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet\Enum")]
        public const string RootKeySuffix = @"Root";
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string AcpiEnumKeySuffix = @"Enum\ACPI";
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string PciEnumKeySuffix = @"Enum\PCI";
        /// <summary>
        /// Spans two levels below Enum, so one lookup with this suffix opens the nested key
        /// directly.
        /// </summary>
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string VolumeEnumKeySuffix = @"Enum\STORAGE\Volume";
        public const string ConfigFlagsValue = @"ConfigFlags";
        public const string DeviceReportedValueName = @"DeviceReported";
        public const string LegacyDeviceValueName = @"Legacy";
        /// <summary>
        /// Typed uint to match the unsigned form of a registry DWORD; the value has a single bit
        /// set (0x40, decimal 64), so it can be tested against ConfigFlags with a bitwise AND.
        /// </summary>
        public const uint ConfigFlagFailedInstall = 0x0040;
        public const string SystemComponentValueName = @"SystemComponent";

        /// <summary>
        /// These software suffixes begin with a backslash, so they append directly to the root of a
        /// loaded software hive key name.
        /// </summary>
        [SoftwareRegistryKeyAssumption]
        public const string UninstallSuffix = @"\Microsoft\Windows\CurrentVersion\Uninstall";
        [SoftwareRegistryKeyAssumption]
        public const string WowPrefix = @"\Wow6432Node";
        /// <summary>
        /// Its text equals WowPrefix + UninstallSuffix, but it is written out literally, so neither
        /// part feeds it.
        /// </summary>
        [SoftwareRegistryKeyAssumption]
        public const string WowNodeUninstallSuffix = @"\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// S-1-5-18 is the well-known SID of the LocalSystem account.
        /// </summary>
        [SoftwareRegistryKeyAssumption]
        public const string SystemProductsKeySuffix = @"\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";
        [SoftwareRegistryKeyAssumption]
        public const string SystemComponentsKeySuffix = @"\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components";
        [SoftwareRegistryKeyAssumption]
        public const string ClassesInstallerProductsKeySuffix = @"\Classes\Installer\Products";
        [SoftwareRegistryKeyAssumption]
        public const string ClassesInstallerFeaturesKeySuffix = @"\Classes\Installer\Features";
        [SoftwareRegistryKeyAssumption]
        public const string InstallerFoldersKeySuffix = @"\Microsoft\Windows\CurrentVersion\Installer\Folders";
        public const string DisplayNameValue = @"DisplayName";
        public const string InstallLocationValue = @"InstallLocation";

        /// <summary>
        /// Full path from the hive root; ClassesSuffix is the same tail with a leading backslash,
        /// for appending after a CurrentControlSet path.
        /// </summary>
        public const string LocalSystemWithCtrlSetControlClassHivePrefix = @"System\CurrentControlSet\Control\Class";
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string ClassesSuffix = @"\Control\Class";
        /// <summary>
        /// Class keys are named by their GUID including the braces, so the braces are part of the
        /// key name.
        /// </summary>
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet\Control\Class")]
        public const string VideoClassGuid = @"{4D36E968-E325-11CE-BFC1-08002BE10318}";
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet\Control\Class")]
        public const string VolumeClassGuid = @"{71A27CDD-812A-11D0-BEC7-08002BE2092F}";
        /// <summary>
        /// Built as "Control\Class\" + VolumeClassGuid, giving
        /// "Control\Class\{71A27CDD-812A-11D0-BEC7-08002BE2092F}" with no leading backslash, unlike
        /// ClassesSuffix.
        /// </summary>
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string VolumeClassSuffix = @"Control\Class\" + VolumeClassGuid;
        /// <summary>
        /// SoftwareClassesSuffix is the base of several later suffixes, so its leading backslash
        /// carries into GlobalAssembliesKeySuffix, MirageShellExtensionSuffix and
        /// MirageCredentialProviderSuffix.
        /// </summary>
        [SoftwareRegistryKeyAssumption]
        public const string SoftwareClassesSuffix = @"\Classes";
        [SoftwareRegistryKeyAssumption]
        public const string WowSoftwareClassesSuffix = @"\Wow6432Node\Classes";

        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet\Control\Class")]
        public const string VolumeDeviceClassesGuid = @"{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}";
        /// <summary>
        /// Joins DeviceClassesSuffix, a backslash and the lowercase GUID into
        /// "Control\DeviceClasses\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}"; registry key names
        /// compare without case, so the lowercase GUID still names the key.
        /// </summary>
        public const string VolumeDeviceClassesSuffix = DeviceClassesSuffix + @"\" + VolumeDeviceClassesGuid;
        /// <summary>
        /// The leading part of a device interface key name, in which '#' stands where the device
        /// path has a backslash.
        /// </summary>
        public const string VolumeDevicePrefix = @"##?#STORAGE#Volume#";
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string VideoSuffix = @"\Control\Video";
        public const string VideoKeyName = "Video";
        public const string LinkageKeyName = "Linkage";
        public const string LinkageExportValueName = "Export";
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string ServicesSuffix = @"\Services";
        public const string StartOverrideKeyName = "StartOverride";

        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string DiskClassSuffix = ClassesSuffix + @"\{4D36E967-E325-11CE-BFC1-08002BE10318}";
        public const string UpperFiltersValue = "UpperFilters";
        public const string LowerFiltersValue = "LowerFilters";
        public const string InfPathValue = "InfPath";
        public const string ImagePathValue = "ImagePath";
        public const string StartValue = "Start";
        public const string TypeValue = "Type";
        /// <summary>
        /// Text labels pairing each service Start value with its number, 0 through 4; a Start of 2
        /// is shown as "Auto (2)".
        /// </summary>
        public const string ServiceStartBootString = @"Boot (0)";
        public const string ServiceStartSystemString = @"System (1)";
        public const string ServiceStartAutoString = @"Auto (2)";
        public const string ServiceStartDemandString = @"Demand (3)";
        public const string ServiceStartDisabledString = @"Disabled (4)";
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string CriticalDatabaseSuffix = @"\Control\CriticalDeviceDatabase";
        public const string DriverValueName = @"Driver";
        public const string ServiceValueName = @"Service";
        public const string ClassValueName = @"Class";
        public const string PrimaryIdeChannelBusId = "Primary_IDE_Channel";
        public const string InternalIdeChannelBusId = "Internal_IDE_Channel";

        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string EnvironmentSuffix = @"\Control\Session Manager\Environment";
        public const string PathValue = "Path";
        public const char PathSeparator = ';';
        /// <summary>
        /// The same ';' wrapped in a one-element string array, the shape String.Split takes for
        /// string separators; splitting "a;b" this way gives "a" and "b".
        /// </summary>
        public static readonly string[] PathSeparators = { PathSeparator.ToString() };

        [SoftwareRegistryKeyAssumption]
        public const string FusionKeySuffix = @"\Microsoft\Fusion";
        [SoftwareRegistryKeyAssumption]
        public const string FusionWow64KeySuffix = @"\Wow6432Node" + FusionKeySuffix;
        [SoftwareRegistryKeyAssumption]
        public const string GlobalAssembliesKeySuffix = SoftwareClassesSuffix + @"\Installer\Assemblies\Global";
        [SoftwareRegistryKeyAssumption]
        public const string GlobalWin32AssembliesKeySuffix = SoftwareClassesSuffix + @"\Installer\Win32Assemblies\Global";
        [SoftwareRegistryKeyAssumption]
        public const string VersionVectorSuffix = @"\Microsoft\Internet Explorer\Version Vector";
        [SoftwareRegistryKeyAssumption]
        public const string IEFrameGuidSuffix = @"\Classes\CLSID\{C90250F3-4D7D-4991-9B69-A5C5BC1C2AE6}";
        [SoftwareRegistryKeyAssumption]
        public const string IE7ActiveSetupGuidSuffix = @"\Microsoft\Active Setup\Installed Components\>{60B49E34-C7CC-11D0-8953-00A0C90347FF}";
        public const string InternetExplorerVersionValueName = @"IE";
        [SoftwareRegistryKeyAssumption]
        public const string InternetExplorerShellSuffix = @"\Classes\CLSID\{871C5380-42A0-1069-A2EA-08002B30309D}\shell\OpenHomePage";
        public const string LegacyDisableValueName = "LegacyDisable";

        /// <summary>
        /// Uses the same GUID folder as the first entry of CatrootSubFolders, here under its
        /// CatRoot parent and with no leading backslash.
        /// </summary>
        [SystemDirAssumption("")]
        public const string CatalogPathPostfix = @"CatRoot\{F750E6C3-38EE-11D1-85E5-00C04FC295EE}";
        public const string CatrootTimeStampFileName = "TimeStamp";
        public const string InfFolder = "inf";
        public const string MiragePreInfDirectory = "MiragePreInf";
        public const string OemPrefix = "oem";
        public const string InfPostfix = ".inf";
        public const string CatPostfix = ".cat";
        /// <summary>
        /// OemInfMask becomes "oem*.inf" and OemCatMask "oem*.cat", wildcard patterns of the kind
        /// file enumeration calls accept; "oem12.inf" fits the first.
        /// </summary>
        public const string OemInfMask = OemPrefix + "*" + InfPostfix;
        public const string OemCatMask = OemPrefix + "*" + CatPostfix;
        public const string MirageOemCatPrefix = "mirage_";
        public const string MirageBootCatPrefix = "mirage_boot_";
        /// <summary>
        /// A suffix appended after a full file name, so the original extension stays inside the new
        /// name.
        /// </summary>
        public const string RemovedInfSuffix = ".MrRemoved";
        public const string BackupMirageInfDirectory = "MirageInf.MRBackup";
        public const string RetiredInfDirectory = "MirageInfOld";
        /// <summary>
        /// Built by appending ".MRBackup" to RetiredInfDirectory; OldMirageDriverStoreDirectory
        /// follows the same pattern with ".Old".
        /// </summary>
        public const string BackupRetiredInfDirectory = RetiredInfDirectory + ".MRBackup";
        public const string MirageDriverStoreDirectory = "MirageDriverStore";
        public const string OldMirageDriverStoreDirectory = MirageDriverStoreDirectory + ".Old";

        [SystemDirAssumption("")]
        public const string DriversFolder = "drivers";
        public const string DllCacheFolder = "dllcache";
        /// <summary>
        /// Holds "sys" without a dot, while DriverImageExtension below holds ".sys";
        /// Path.GetExtension returns the dotted form, so only the latter matches its result
        /// directly.
        /// </summary>
        public const string DriverFileExtension = "sys";
        /// <summary>
        /// The INF section whose entries are the names listed in CatalogKeyNames.
        /// </summary>
        public const string CatalogSectionName = "Version";

        [SoftwareRegistryKeyAssumption]
        public const string DevicePathSuffix = @"\Microsoft\Windows\CurrentVersion";
        /// <summary>
        /// DevicePathSuffix with "SOFTWARE" in front, giving the full path under the local machine
        /// root rather than a suffix.
        /// </summary>
        public const string DevicePathKey = @"SOFTWARE" + DevicePathSuffix;
        [SoftwareRegistryValueAssumption(DevicePathSuffix)]
        public const string DevicePathValue = @"DevicePath";
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet\Control\Class")]
        public const string NetworkAdapterGuid = @"{4D36E972-E325-11CE-BFC1-08002bE10318}";
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string NetworkSuffix = @"\Control\Network";
        public const string ComponentId = "ComponentId";
        public const string Characteristics = "Characteristics";
        public const string InfPath = "InfPath";
        /// <summary>
        /// Bit value 1 within the Characteristics value; a component carries it when
        /// Characteristics &amp; NCF_VIRTUAL is nonzero.
        /// </summary>
        public const int NCF_VIRTUAL = 0x00000001;

        [WindowsDirAssumption("")]
        public const string System32Folder = @"\system32";

        [WindowsDirAssumption("")]
        public const string Syswow64Folder = @"\syswow64";

        [SystemFileAssumption("")]
        public const string WdfDriverSuffix = "drivers" + @"\wdf01000.sys";
        public const string WdfUninstallKeyName = "Wdf01005";

        public const string FusionXmlNoFileToIgnore = "None";
        public const string DriverBundleXmlFileName = "driverbundle.xml";
        public const string MsHelpXmlFileName = "mshelp.xml";
        public const string MsHelpContentPath = "MsHelp2.xml";

        public const string TempComPlusDatabase = "ComPlusDatabase.tmp";
        public const string NextComPlusDatabase = "ComPlusDatabase.bin";
        [WindowsDirAssumption("")]
        public const string ComPlusFolder = @"\Registration";
        /// <summary>
        /// The x12 format renders an integral argument as twelve lowercase hex digits, zero-padded:
        /// 0x1A gives "R00000000001a.clb", a name that ComPlusGlobString "R*.clb" matches. A
        /// non-integral argument makes the format throw FormatException.
        /// </summary>
        public const string ComPlusFormatString = "R{0:x12}.clb";
        public const string ComPlusGlobString = "R*.clb";
        public const string LocalSystemHivePrefix = "System";
        [LocalMachineRegistryKeyAssumption]
        public const string LocalSystemWithCtrlSetHivePrefix = LocalSystemHivePrefix + @"\CurrentControlSet";

        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string DmioBootInfoSuffix = ServicesSuffix + @"\Dmio\Boot Info";
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string DmioBootInfoPrimaryDiskGroupSuffix = DmioBootInfoSuffix + @"\Primary Disk Group";
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string DmbootSuffix = ServicesSuffix + @"\dmboot";
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string ClientSideCachingParametersSuffix = ServicesSuffix + @"\CSC\Parameters";
        public const string FormatDatabaseValueName = @"FormatDatabase";

        [SystemRegistryKeyAssumption("")]
        public const string MountedDevicesSuffix = @"\MountedDevices";
        public const string MirageUserHiveKeySuffix = @"MirageUser";
        public const string DefaultHiveKeySuffix = @"MirageDefaultUser";
        /// <summary>
        /// Appending Volume gives "\DosDevices\C:", the form of drive-letter value names under
        /// MountedDevices.
        /// </summary>
        public const string DosDevicePrefix = @"\DosDevices\";
        public const string WindowsOldFolder = "Windows.Old";
        public const string DefaultBcdLocale = @"en-US";

        public const string bcdFileName = @"BCD";
        /// <summary>
        /// BcdHivePath resolves to "Boot\BCD" and BcdHiveEfiPath to EfiBootPath + "\BCD"; both are
        /// relative, with no drive or leading backslash.
        /// </summary>
        public const string BcdHivePath = @"Boot\" + bcdFileName;
        public const string EfiBootPath = @"EFI\Microsoft\Boot";
        public const string BcdHiveEfiPath = EfiBootPath + @"\" + bcdFileName;
        /// <summary>
        /// bcdFileName followed by eight zeros gives "BCD00000000", and ObjectsKeyPath adds
        /// "\Objects" to it.
        /// </summary>
        public const string BcdHiveRegistrySubkey = bcdFileName + @"00000000";
        public const string MirageBcdHiveKeySuffix = @"MirageBcd";
        public const string ObjectsKeyName = @"Objects";
        public const string ObjectsKeyPath = BcdHiveRegistrySubkey + @"\" + ObjectsKeyName;
        public const string ElementsKeyName = @"Elements";
        public const string ElementValueName = @"Element";
        public const string IsolatedExecutionContextElementName = @"16000060";
        public const string ApplicationPathElementName = @"12000002";
        public const string OsLocaleElementName = @"12000005";
        /// <summary>
        /// Assembled from ObjectsKeyPath, a fixed object GUID, ElementsKeyName and one element
        /// subkey, so it changes with bcdFileName, ObjectsKeyName or ElementsKeyName.
        /// </summary>
        public const string DefaultOsGuidBcdElementPath = ObjectsKeyPath +
                                                          @"\{9dea862c-5cdd-4e70-acc1-f32b344d4795}\" +
                                                          ElementsKeyName + @"\23000003";

        /// <summary>
        /// Starts with a backslash and no drive letter; Volume + WinloadExePath gives
        /// "C:\Windows\system32\winload.exe".
        /// </summary>
        [FileAssumption("c:\\", "", false)]
        public const string WinloadExePath = @"\Windows\system32\winload.exe";
        [FileAssumption("c:\\", "", false)]
        public const string WinloadEfiPath = @"\Windows\system32\winload.efi";

        [ServiceNameAssumption]
        public const string IntelPpmName = @"intelppm";

        [SystemDirAssumption("")]
        public const string DriverStoreSuffix = @"\DriverStore";
        [SystemDirAssumption(@"\DriverStore")]
        public const string FileRepositorySuffix = @"\FileRepository";
        /// <summary>
        /// Joins the two suffixes above into "\DriverStore\FileRepository", keeping both leading
        /// backslashes as separators.
        /// </summary>
        [SystemDirAssumption("")]
        public const string DriverStoreFileRepositorySuffix = DriverStoreSuffix + FileRepositorySuffix;

        public const string SysprepExecutePathName = "cmd";
        /// <summary>
        /// The /c switch makes cmd run the rest of its command line and then exit.
        /// </summary>
        public const string SysprepExecuteArgsPrefix = "/c " + "rundll32.exe";
        public const string RearmWindowsCommand = "slc.dll,SLReArmWindows";

        /// <summary>
        /// A full path starting at SOFTWARE, unlike the suffix constants that omit the hive name.
        /// </summary>
        public const string BackgroundAppsKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications";

        /// <summary>
        /// No leading backslash, unlike UninstallSuffix and AppInitKey, so it needs a separator
        /// when joined to a hive root.
        /// </summary>
        [SoftwareRegistryKeyAssumption]
        public const string OemBackgroundKeySuffix = @"Microsoft\Windows\CurrentVersion\Authentication\LogonUI\Background";
        public const string OemBackgroundValueName = "OEMBackground";
        /// <summary>
        /// The backup value name is the original name with a fixed suffix, so each original and its
        /// backup differ only by that ending.
        /// </summary>
        public const string OemBackgroundBackupValueName = OemBackgroundValueName + "MirageBackup";
        /// <summary>
        /// The two DWORD settings written for OEMBackground; only 1 and 0 are defined here.
        /// </summary>
        public const int OemBackgroundEnabled = 1;
        public const int OemBackgroundDisabled = 0;

        public const string OemBackgroundsDirSuffix = @"oobe\info\backgrounds";
        public const string LogonMessageWallpaperFilename = "logon" + @".bmp";

        /// <summary>
        /// Kept as the text "0" rather than a number, unlike OemBackgroundEnabled.
        /// </summary>
        public const string CenteredWallpaperStyle = "0";
        public const string DefaultWallpaperKeySuffix = @"Control Panel\Desktop";
        public const string DefaultWallpaperValueName = "Wallpaper";
        public const string DefaultWallpaperStyleValueName = "WallpaperStyle";
        /// <summary>
        /// Same naming pattern as OemBackgroundBackupValueName: the value name followed by a fixed
        /// suffix.
        /// </summary>
        public const string DefaultWallpaperBackupValueName = DefaultWallpaperValueName + "MirageBackup";
        public const string DefaultWallpaperStyleBackupValueName = DefaultWallpaperStyleValueName + "MirageBackup";

        public const string UsmtScriptName = "USMT_Migration.cmd";

        [SystemRegistryKeyAssumption("")]
        public const string GroupPolicyClientServiceName = "gpsvc";

        [WindowsFileAssumption("")]
        public const string BootStatFileName = "bootstat.dat";
        public const string BootIniFileName = "boot.ini";
        public const string GinaDllValueName = @"GinaDll";
        public const string FirstLogonValueName = "FirstLogon";
        public const string UserSignedInValueName = "UserSignedIn";
        public const string CurrentBuildNumberValueName = "CurrentBuildNumber";

        /// <summary>
        /// Paths without a leading backslash, relative to the software hive root named by the
        /// attribute.
        /// </summary>
        [SoftwareRegistryKeyAssumption]
        public const string ExplorerKeyPath = @"Microsoft\Windows\CurrentVersion\Explorer";
        [SoftwareRegistryKeyAssumption]
        public const string WinlogonKeyPath = @"Microsoft\Windows NT\CurrentVersion\Winlogon";
        [SoftwareRegistryKeyAssumption]
        public const string PoliciesSystemKeyPath = @"Microsoft\Windows\CurrentVersion\Policies\System";
        [SoftwareRegistryKeyAssumption]
        public const string PoliciesPersonalizationKeyPath = @"Policies\Microsoft\Windows\Personalization";
        
        public const string DriverImageExtension = ".sys";
        public const string ExeFileExtention = ".exe";
        public const string DllFileExtention = ".dll";

        public const string RestorePointDescription = "Ralsalia Mirage Restore Point";
        public const string MirageSuffix = ".Mirage";
        public const string OrigSuffix = ".orig";
        public const string FixedSuffix = ".fixed";
        public const string ControlSuffix = @"\control";
        public const string EnumSuffix = @"\enum";
        [SoftwareRegistryKeyAssumption]
        public const string UpgradeCodeInClassKeyPrefix = "Classes" + @"\Installer\UpgradeCodes";
        public const string Installer = "Installer";
        public const string MirageShellExtensionGuid = @"{6471fc45-6445-42a3-8468-41ca8b0f7523}";
        /// <summary>
        /// Resolves to "\Classes\CLSID\" + the GUID + "\InProcServer32", taking its leading
        /// backslash from SoftwareClassesSuffix.
        /// </summary>
        public const string MirageShellExtensionSuffix = SoftwareClassesSuffix + @"\CLSID\" + MirageShellExtensionGuid +
                                                         @"\InProcServer32";

        public const string OutlookPluginCacheFilePath = @"%anyuserlocalappdata%\Microsoft\Outlook\extend.dat";

        /// <summary>
        /// The attribute repeats the text of WindowsBackupKey as a literal instead of referencing
        /// the constant.
        /// </summary>
        [SoftwareRegistryValueAssumption(@"Microsoft\Windows\CurrentVersion\WindowsBackup")]
        public const string WindowsBackupValue = @"DisableMonitoring";
        [SoftwareRegistryKeyAssumption]
        public const string WindowsBackupKey = @"Microsoft\Windows\CurrentVersion\WindowsBackup";
        /// <summary>
        /// The folder ends in the LocalSystem SID, S-1-5-18.
        /// </summary>
        [DirAssumption("programdata")]
        public const string CryptoFolderSuffix = @"Microsoft\Crypto\RSA\S-1-5-18";
        public const string SampleVolumePath = @"\??\Volume{65a21df9-87ce-11df-91b0-806e6f6e6963}";
        public const string SophosSafeGuardKey = @"Utimaco\SafeGuard Enterprise";
        public const string SophosSafeGuardSgsso = @"Utimaco\SGSSO";

        [SystemDirAssumption("")]
        public const string BootCatCacheSuffix = @"CodeIntegrity\bootcat.cache";
        public const string OfflineImageAreaDir = @"OfflineImageArea";
        public const string OfflineSetupApiLogName = @"setupapi.offline.log";

        /// <summary>
        /// Ends with a trailing backslash as well as starting with one, so a subkey name can follow
        /// directly; WOWOSESuffix inherits both.
        /// </summary>
        [SoftwareRegistryKeyAssumption]
        public const string OSESuffix = @"\Microsoft\Office\Delivery\SourceEngine\Downloads\";
        [SoftwareRegistryKeyAssumption]
        public const string WOWOSESuffix = @"\Wow6432Node" + OSESuffix;
        public const string FusionDbLogPrefix = @"fusion_";
        /// <summary>
        /// Resolves to "fusion_Current"; MshelpToRegisterDbName below resolves to "mshelp_Register"
        /// the same way.
        /// </summary>
        public const string CurrentFusionDbName = FusionDbLogPrefix + "Current";
        public const string MshelpDbLogPrefix = @"mshelp_";
        public const string MshelpToRegisterDbName = MshelpDbLogPrefix + "Register";
        public const string OfficeTokensLogPrefix = "office_tokens_";
        public const string XenBusSuffix = @"Enum\XEN";
        public const string XenManufacturer = "Xen";
        /// <summary>
        /// Same text as VmwareToolsKeySuffix with an added leading backslash, so the two differ
        /// only in that character.
        /// </summary>
        public const string ESXKeySuffix = @"\VMware, Inc.\VMware Tools";
        public const string ESXSerialNumberPrefix = "VmWarE";

        public const string Manufacturer = "Manufacturer";
        public const string SerialNumber = "SerialNumber";
        public const string NetworkDeviceClass = "Net";
        public const string NetworkUpdateBootBlock = "NetworkUpdate";
        public const string UsmtBootBlock = "Win7Migration";
        public const string MachineIdBootBlock = "MachineId";
        public const string SysPrepGeneralizeBootBlock = "SysPrepGeneralize";
        public const string MsHelpUtilExportCommand = "export";
        public const string MsHelpUtilRegisterCommand = "register";
        public const string LongProfilesFolder = "MirageLongProfiles";
        /// <summary>
        /// A volume name as the start of a path gives it, e.g. "C:".
        /// </summary>
        public const string Volume = "C:";
        /// <summary>
        /// Brands with their own legal notice caption resource (brand + "LegalNoticeCaption").
        /// </summary>
        public static readonly string[] LegalBrands = { "TrustPoint" };
        /// <summary>
        /// An integer count of characters, 20.
        /// </summary>
        public const int MaxUserProfileFolderLength = 20;
        public const string WinlogonLegalNoticeCaption = "LegalNoticeCaption";
        public const string WinlogonLegalNoticeText = "LegalNoticeText";
        public const string WinlogonDefaultUserName = "DefaultUserName";
        public const string WinlogonDefaultDomainName = "DefaultDomainName";
        public const string WinlogonDefaultPassword = "DefaultPassword";
        public const string WinlogonAutoAdminLogon = "AutoAdminLogon";
        public const string WinlogonAutoLogonCount = "AutoLogonCount";
        public const string WinlogonShutdownWithoutLogon = "ShutdownWithoutLogon";
        public const string WinlogonDisableCAD = "DisableCAD";
        public const string PersonalizationNoLockScreen = "NoLockScreen";
        [SoftwareRegistryKeyAssumption]
        public const string LogonUIKeyPath = @"Microsoft\Windows\CurrentVersion\Authentication\LogonUI";
        [SoftwareRegistryValueAssumption(LogonUIKeyPath)]
        public const string LastLoggedOnUser = "LastLoggedOnUser";
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string CryptoStorageKeySuffix = @"\Control\Cryptography\Configuration\Local\Default\00010001\KEY_STORAGE";
        public const string CryptoProvidersValue = "Providers";
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string LsaKeySuffix = @"\Control\Lsa";
        public const string SecurityPackagesValue = "Security Packages";
        public const string NotificationPackagesValue = "Notification Packages";
        public const string AuthenticationPackagesValue = "Authentication Packages";
        [LocalMachineRegistryValueAssumption(@"System\CurrentControlSet\\Control\Lsa")]
        public static string[] LsaValuesToMerge = {SecurityPackagesValue, NotificationPackagesValue, AuthenticationPackagesValue};

        /// <summary>
        /// Leading backslash, unlike WinlogonKeyPath, so the two are joined to a hive root
        /// differently.
        /// </summary>
        [SoftwareRegistryKeyAssumption]
        public const string AppInitKey = @"\Microsoft\Windows NT\CurrentVersion\Windows";
        [SoftwareRegistryValueAssumption(@"\Microsoft\Windows NT\CurrentVersion\Windows")]
        public const string AppInitValue = @"AppInit_Dlls";
        /// <summary>
        /// Comma and space are separate separators: splitting "a.dll, b.dll" on both gives "a.dll",
        /// "" and "b.dll" unless empty entries are removed.
        /// </summary>
        public static readonly string[] AppInitSeperators = { ",", " " };

        public const string ContentIndexSuffix = @"\ContentIndex";
        public const string CatalogsSuffix = @"\Catalogs";
        [LocalMachineRegistryKeyAssumption]
        public const string ContentIndexKey = LocalSystemWithCtrlSetHivePrefix + ControlSuffix +
                                                ContentIndexSuffix;
        public const string LocationValueName = "Location";

        /// <summary>
        /// Typed uint because 0x80042318 exceeds int.MaxValue; an HRESULT held as int has to be
        /// cast to uint before it compares equal.
        /// </summary>
        public const uint VSS_E_WRITER_INFRASTRUCTURE = 0x80042318;
        public const string MergedAddRemoveProgramsPrefix = "Programs_Merged_";
        public const string ActualAddRemoveProgramsPrefix = "Programs_Actual_";
        public const string CleanAddRemoveProgramsPrefix = "Programs_ToClean_";
        public const string DuplicatedAddRemoveProgramsPrefix = "Programs_AlreadyDuplicated_";
        [SoftwareRegistryKeyAssumption]
        public const string CbsKeySuffix = @"Microsoft\Windows\CurrentVersion\Component Based Servicing";
        [SoftwareRegistryKeyAssumption]
        public const string WinnersKeySuffix = @"Microsoft\Windows\CurrentVersion\SideBySide\Winners";

        public const string VmwareWorkstationKeySuffix = @"VMware, Inc.\VMware Workstation";
        public const string VmwareToolsKeySuffix = @"VMware, Inc.\VMware Tools";
        public const string VmciDriverSuffix = @"drivers\vmci.sys";
        public const string VmciService = @"services\vmci";
        public const string MirageDriverFileName = @"Mirage.sys";
        public const string MiragePivotFileName = @"Pivot.exe";
        public const string X86Folder = @"x86";
        public const string X64Folder = @"x64";
        public const string MirageLogsDirName = @"Logs";
        public const string MirageProgramFilesDirSuffix = @"Ralsalia\Mirage Service";
        public const string MirageUpgradeServiceProgramFilesDirSuffix = @"Ralsalia\Mirage Upgrade Service";
        public const string MirageUpgradeServiceName = @"UpgradeService";
        public const string MirageUpgradeServiceFileName = @"Ralsalia.Desktop.UpgradeService.exe";
        public const string MirageShellExtensionFileName = @"Ralsalia.Desktop.ShellEx.dll";

        [SoftwareRegistryKeyAssumption]
        public const string AppIdSuffix = @"Classes\AppID";

        /// <summary>
        /// Regular strings, so each doubled backslash is one separator; the Wow variant adds
        /// "\Wow6432Node\" with a leading backslash that the base suffix lacks.
        /// </summary>
        public const string McAfeeAgentKeySuffix = "Network Associates\\ePolicy Orchestrator\\Agent";
        public const string McAfeeAgentWowKeySuffix = @"\Wow6432Node\" + McAfeeAgentKeySuffix;
        public const string McAfeeAgentGuidValueName = "AgentGUID";

        /// <summary>
        /// A regular string whose escapes give "\\localhost\root\ccm", the same form
        /// DefaultWmiScope writes verbatim for root\cimv2.
        /// </summary>
        public const string SccmNamespace = "\\\\localhost\\root\\ccm";
        public const string SccmClient = "SMS_Client";
        public const string SccmResetPolicyMethodName = "ResetPolicy";
        public const string SccmRegistryKeyToDelete = @"Microsoft\SystemCertificates\SMS\Certificates";
        public const string SccmFileToDelete = "SMSCFG.ini";
        public const string Win7DriverStoreRalliedDirName = @"RalliedDrivers";
        public const string Win7DriverStoreSymbolicLinksDirName = @"SymbolicLinkDrivers";
        public const string CrtRalliedPackagesDirName = "RalliedCrtPackages";
        public const string CrtRalliedPoliciesDirName = "RalliedCrtPolicies";
        public const string WinSxsEvictionDir = @"WinSxSEviction";

        public const string DefaultWmiScope = @"\\localhost\root\cimv2";

        public const string OfficeProtectionServiceName = "osppsvc";
        [SoftwareRegistryKeyAssumption]
        public const string OfficeSoftwareProtectionPlatformKeySuffix = @"Microsoft\OfficeSoftwareProtectionPlatform";
        [SoftwareRegistryKeyAssumption]
        public const string OsppIndicatorKeySuffix = @"Classes\OSPPWMI.OSppWmiProvider";
        /// <summary>
        /// Reuses the registry key suffix as a relative folder path and appends the file name to
        /// it.
        /// </summary>
        [FileAssumption(@"c:\ProgramData", "", false)]
        public const string OsppLicenseTokensDat = OfficeSoftwareProtectionPlatformKeySuffix + @"\tokens.dat";
        public const string OsppServiceWmiClassName = "OfficeSoftwareProtectionService";
        public const string OsppProductWmiClassName = "OfficeSoftwareProtectionProduct";
        public const string OsppPartialProductKeyPropertyName = "PartialProductKey";
        public const string OfficeInstallLicenseMethodName = "InstallLicense";
        public const string OfficeInstallProductKeyMethodName = "InstallProductKey";
        public const string OfficeActivateMethodName = "Activate";

        [ServiceNameAssumption]
        public const string SppServiceWmiClassName = "SoftwareLicensingService";
        [ServiceNameAssumption]
        public const string SppProductWmiClassName = "SoftwareLicensingProduct";
        [SystemFileAssumption("")]
        public const string SppLicenseTokensDat = @"spp\store\2.0\tokens.dat";
        [ServiceNameAssumption]
        public const string SoftwareProtectionServiceName = "sppsvc";

        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet")]
        public const string NetLogonServiceKeyPath = @"services\Netlogon";
        public const string LocalUserMap = "LocalUserMap.txt";
        public const string OfflineMap = "Offline.xml";
        public const string VMUpgradeAtShutdownKey = @"Microsoft\Windows NT\CurrentVersion\Winlogon\Notify\VMUpgradeAtShutdown";
        [SoftwareRegistryKeyAssumption]
        public const string ProfileListKey = @"Microsoft\Windows NT\CurrentVersion\ProfileList";
        [SoftwareRegistryKeyAssumption]
        public const string ProfileGuidKey = @"Microsoft\Windows NT\CurrentVersion\ProfileGuid";
        [SoftwareRegistryKeyAssumption]
        public const string CredentialProvidersKeySuffix = @"Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";
        [SoftwareRegistryKeyAssumption]
        public const string CredentialProviderFiltersKeySuffix = @"Microsoft\Windows\CurrentVersion\Authentication\Credential Provider Filters";
        [SoftwareRegistryKeyAssumption]
        public const string GenericCredentialProviderFilterGUID = @"{DDC0EED2-ADBE-40b6-A217-EDE16A79A0DE}";
        public const string CredentialProviderFilterDisabledValue = @"Disabled";
        /// <summary>
        /// The DWORD data that marks a provider filter as disabled under
        /// CredentialProviderFilterDisabledValue.
        /// </summary>
        public const int CredentialProviderFilterDisabled = 0x1;
        public const string MirageCredentialProviderGUID = @"{BA835B15-9E2B-4829-989F-C5A457560458}";
        public const string MirageCredentialProviderName = "Mirage Credential Provider";
        public const string MirageCredentialProviderFilterName = "Mirage Credential Provider Filter";
        /// <summary>
        /// Built from SoftwareClassesSuffix, "\CLSID\" and the provider GUID; the server suffix
        /// adds "\InProcServer32" to this result.
        /// </summary>
        public const string MirageCredentialProviderSuffix = SoftwareClassesSuffix + @"\CLSID\" +
                                                                    MirageCredentialProviderGUID;
        public const string MirageCredentialProviderServerSuffix = MirageCredentialProviderSuffix + @"\InProcServer32";
        public const string MirageCredentialProviderFileName = "Ralsalia.Desktop.CredentialProvider.dll";
      
        /// <summary>
        /// 5000 milliseconds, that is five seconds, held as a long.
        /// </summary>
        public const long UsmtProgressPollingMs = 5000;

        public const string OfflineJoinMagicOu = @"OfflineJoin:";

        /// <summary>
        /// Leading backslash, so it appends directly to a software hive root.
        /// </summary>
        [SoftwareRegistryKeyAssumption]
        public const string PnpTimeoutKey = @"\Policies\Microsoft\Windows\DeviceInstall\Settings";
        public const string PnpTimeoutValue = "InstallTimeout";

        /// <summary>
        /// A regular string, so each doubled backslash is a single separator in the resulting path.
        /// </summary>
        public const string MirageRegistryKeyPath = "Software\\Ralsalia\\Mirage Desktop Service";

        public const string SophosMachineCertsSuffix = "Sophos\\SafeGuard Enterprise\\MachCert";
        /// <summary>
        /// These keep their %name% placeholders; expanding them against the environment turns each
        /// into an absolute path.
        /// </summary>
        public const string UnexpandedSophosMachineCertsPath = @"%programfiles%\" + SophosMachineCertsSuffix;
        public const string SophosProgramDataSuffix = SophosSafeGuardKey;
        public const string UnexpandedSophosProgramDataPath = "%programdata%" + "\\" + SophosProgramDataSuffix;

        public const string BiStagingDirectory = "BI";
        public const string BootDirectory = "Boot";
        public const string EfiBootDirectory = "EFI";
        public const string PcatBootDirectory = "PCAT";
        public const string MirageBootDirectory = "Boot.Mirage";
        [WindowsDirAssumption("")]
        public const string FontsDirectory = "Fonts";
        [DirAssumption("")]
        public const string RecoveryDirectory = "recovery";
        [FileAssumption("c:\\", "", false)]
        public const string BootMgrFilename = "bootmgr";
        [FileAssumption("c:\\", "", false)]
        public const string BootX64EfiFileName = "bootx64.efi";
        public const string BootSectBackupFilesName = "BOOTSECT.BAK";
        public const string CentralProfileValueName = "CentralProfile";
        public const string DeleteRoamingCacheValueName = "DeleteRoamingCache";
        [SoftwareRegistryKeyAssumption]
        public const string GpoSystemKeyName = @"Policies\Microsoft\Windows\System";
        public const string UsmtResultLogFileName = "usmt_script_result.log";
        /// <summary>
        /// A character limit of 65000 on one message.
        /// </summary>
        public const int MaxLengthUsmtResultLogMessage = 65000;
        [SystemFileAssumption("")]
        public const string DriverStoreDll = "drvstore.dll";
        public const string DriverStoreXmlFileName = "driverstore.xml";
        public const string DefaultUserLiveIdsRegistryPath = @".DEFAULT\Software\Microsoft\IdentityCRL\StoredIdentities";
        [SystemRegistryKeyAssumption("")]
        public const string Win8DriverDataBaseSuffix = "DriverDatabase";
        [SystemRegistryKeyAssumption("")]
        public const string Win8DriverPackagesSuffix = Win8DriverDataBaseSuffix + @"\DriverPackages";
        public const string Win8DriverDataBaseServiceValueName = "Service";
        public const string UnvolumizedSystemDir = @"Windows\System32";
        [SoftwareRegistryKeyAssumption]
        public const string RsopCacheKey = @"Microsoft\Windows\CurrentVersion\Group Policy";

        /// <summary>
        /// The first entry reuses BootIniFileName, so renaming that constant also changes this
        /// list.
        /// </summary>
        public static readonly string[] XpBootFiles = 
        {
            BootIniFileName,
            "config.sys",
            "io.sys",
            "ntldr",
            "ntdetect.com"
        };

        /// <summary>
        /// Reuses the two key constants above, so the list follows any change to them.
        /// </summary>
        public static readonly string[] SophosSafeGuardKeysToPreserve = 
        {
             Constants.SophosSafeGuardKey,
             Constants.SophosSafeGuardSgsso
        };

        public static readonly System.TimeSpan UsmtWaitOnQuitTimeout = new System.TimeSpan(0, 0, MaxUserProfileFolderLength);
        /// <summary>
        /// The three-argument TimeSpan constructor reads hours, minutes, seconds: SysprepTimeout is
        /// two minutes, BcdbootTimeout five minutes and MsHelpUtilTimeout one hour.
        /// </summary>
        public static readonly System.TimeSpan SysprepTimeout = new System.TimeSpan(0, 2, 0);
        public static readonly System.TimeSpan BcdbootTimeout = new System.TimeSpan(0, 5, 0);
        public static readonly System.TimeSpan MsHelpUtilTimeout = new System.TimeSpan(1, 0, 0);

        public const string McafeeEndpointEncryption = "Mirage.McAfee\\McAfee Endpoint Encryption";
        public const string McafeeEndpointEncryptionBootDirectoryPath = "EFI\\Microsoft\\Boot";
        public const string McafeeEndpointEncryptionEpeDirectoryPath = "EFI\\McAfee\\Epe";
        public const string McafeeBootDirectory = "Mirage.McAfee";

        public const string BootMgfwFileName = "bootmgfw.efi";
        public const string McafeeEndpointEncryptionDefBoot64FileName = "defboot64.efi";
        public const string McafeeEndpointEncryptionMsBootFileName = "msboot.efi";
        /// <summary>
        /// Full paths starting at Software; the x64 form inserts Wow6432Node after Software, and
        /// the Activated value pairs with the data "yes".
        /// </summary>
        public const string McafeeEndpointEncryptionStatusKeyX64Machine = "Software\\Wow6432Node\\McAfee Endpoint Encryption\\MfeEpePC\\Status";
        public const string McafeeEndpointEncryptionStatusKeyX86Machine = "Software\\McAfee Endpoint Encryption\\MfeEpePC\\Status";
        public const string McafeeEndpointEncryptionStatusActivatedValue = "Activated";
        public const string McafeeEndpointEncryptionStatusActivatedValueData = "yes";
        public const string McafeeEndpointEncryptionMiniFilter = "MfeEpeRp";
        [WindowsDirAssumption("")]
        public const string SccmClientDirName = "ccm";
        [WindowsDirAssumption(SccmClientDirName)]
        public const string SccmIdDllName = "ccmid" + DllFileExtention;

        [SystemDirAssumption("catroot")]
        public static string[] CatrootSubFolders =
        {
            "{F750E6C3-38EE-11D1-85E5-00C04FC295EE}",
            "{127D0A1D-4EF2-11D1-8608-00C04FC295EE}",
            "{00000000-0000-0000-0000-000000000000}"
        };

        /// <summary>
        /// Names of INF Version section entries, listed from architecture-decorated forms to the
        /// undecorated "CatalogFile".
        /// </summary>
        public static string[] CatalogKeyNames =
        {
            "CatalogFile.NTx86",
            "CatalogFile.NTAMD64",
            "CatalogFile.NTia64",
            "CatalogFile.NT",
            "CatalogFile"
        };

        [ServiceNameAssumption]
        public static string[] UsbBusFixServices = { "usbuhci", "usbehci" };
        /// <summary>
        /// Three class GUIDs under the Network key; the trailing comma after the last one is
        /// allowed in a C# array initializer.
        /// </summary>
        [LocalMachineRegistryKeyAssumption(@"System\CurrentControlSet\Control\Network")]
        public static string[] NetworkClassGuids = {
		                                "{4D36E973-E325-11CE-BFC1-08002BE10318}",
		                                "{4D36E974-E325-11CE-BFC1-08002BE10318}",
		                                "{4D36E975-E325-11CE-BFC1-08002BE10318}",
	                                    };

        /// <summary>
        /// Leading backslash; the Tasks and Tree names below are subkeys beneath this key.
        /// </summary>
        [SoftwareRegistryKeyAssumption]
        public const string TaskCacheKeyPath = @"\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache";
        public const string TasksSubKeyName = "Tasks";
        public const string TreeSubKeyName = "Tree";
        public const string TaskPathValueName = "Path";
        public const string TaskIdValueName = "Id";
        public const string BootSubKeyName = "Boot";
        public const string LogonSubKeyName = "Logon";
        public const string PlainSubKeyName = "Plain";
        [SoftwareRegistryKeyAssumption]
        public const string OriginsKeyPathSuffix = @"Microsoft\Windows\CurrentVersion\AppModel\Origins";
        [WindowsDirAssumption("")]
        public const string AppRepositoryInProgramDataPath = @"Microsoft\Windows\AppRepository";
        [WindowsFileAssumption("")]
        public const string StateRepositoryDbFileName = "StateRepository-Machine.srd";
    
        /// <summary>
        /// Each pair holds a subkey path as Key and a value name as Value; the paths have no
        /// leading backslash.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] MachineIdValuesToPreserve = {
            new KeyValuePair<string, string> (@"Services\Tcpip\Parameters", @"NV Hostname"),
            new KeyValuePair<string, string> (@"Control\ComputerName\ComputerName", @"ComputerName")
        };

        [WindowsDirAssumption("winsxs")]
        public static readonly string[] BuiltInWinsxsDirs = { "Backup", "Catalogs", "FileMaps", "InstallTemp", "ManifestCache", "Manifests", "Temp" };

        /// <summary>
        /// Holds no pairs, so enumerating it yields nothing.
        /// </summary>
        [LocalMachineRegistryValueAssumption(@"System\CurrentControlSet")]
        public static readonly KeyValuePair<string, string>[] RestoreSystemValuesToClean =
        {
        };

        /// <summary>
        /// Its only pair also appears in MigrationSoftwareValuesToClean.
        /// </summary>
        [SoftwareRegistryValueAssumption("")]
        public static readonly KeyValuePair<string, string>[] RestoreSoftwareValuesToClean =
        {
            new KeyValuePair<string, string>(@"Microsoft\Windows Search", "SetupCompletedSuccessfully"),
        };

        /// <summary>
        /// Each Key is a path relative to the parent named by the attribute, and each Value is the
        /// value name inside that key.
        /// </summary>
        [LocalMachineRegistryValueAssumption(@"System\CurrentControlSet")]
        public static readonly KeyValuePair<string, string>[] MigrationSystemValuesToClean =
        {
            new KeyValuePair<string, string>(@"Control\Terminal Server", "InstanceID"),
            new KeyValuePair<string, string>(@"services\LanmanServer\Parameters", "Guid"),
            new KeyValuePair<string, string>(@"Services\TCPIP6\Parameters", "Dhcpv6DUID"),
        };
        
        /// <summary>
        /// Several pairs share a key but none repeats a key and value together; the LogonUI and
        /// Winlogon entries draw on LogonUIKeyPath, LastLoggedOnUser and the Winlogon value-name
        /// constants, while the Winlogon key itself is written as a literal equal to
        /// WinlogonKeyPath.
        /// </summary>
        [SoftwareRegistryValueAssumption("")]
        public static readonly KeyValuePair<string, string>[] MigrationSoftwareValuesToClean =
        {
            new KeyValuePair<string, string>(@"Microsoft\Windows NT\CurrentVersion\SystemRestore\Cfg", "MachineGuid"),
            new KeyValuePair<string, string>(LogonUIKeyPath, "LastLoggedOnDisplayName"),
            new KeyValuePair<string, string>(LogonUIKeyPath, "LastLoggedOnSAMUser"),
            new KeyValuePair<string, string>(LogonUIKeyPath, LastLoggedOnUser),
            new KeyValuePair<string, string>(LogonUIKeyPath, "LastLoggedOnUserSID"),
            new KeyValuePair<string, string>(LogonUIKeyPath, "SelectedUserSID"),
            new KeyValuePair<string, string>(@"Microsoft\Windows NT\CurrentVersion\Winlogon", WinlogonDefaultDomainName),
            new KeyValuePair<string, string>(@"Microsoft\Windows NT\CurrentVersion\Winlogon", WinlogonDefaultUserName),
            new KeyValuePair<string, string>(@"Microsoft\Windows\CurrentVersion\WindowsUpdate", "PingID"),
            new KeyValuePair<string, string>(@"Microsoft\Windows\CurrentVersion\WindowsUpdate", "SusClientId"),
            new KeyValuePair<string, string>(@"Microsoft\Windows\CurrentVersion\WindowsUpdate", "SusClientIdValidation"),
            new KeyValuePair<string, string>(@"Microsoft\SQMClient", MachineIdBootBlock),
            new KeyValuePair<string, string>(@"Microsoft\Cryptography", "MachineGuid"),
            new KeyValuePair<string, string>(@"Microsoft\Rpc", "UuidSequenceNumber"),
            new KeyValuePair<string, string>(@"Microsoft\Windows\CurrentVersion\OOBE", "SysprepUserSid"),
            new KeyValuePair<string, string>(@"Microsoft\Windows\Windows Error Reporting", "MachineID"),
            new KeyValuePair<string, string>(@"Microsoft\RemovalTools\MRT", "GUID"),
            new KeyValuePair<string, string>(@"Microsoft\Windows Search", "SetupCompletedSuccessfully"),
            new KeyValuePair<string, string>(@"Microsoft\MSDTC", "DtcSetupFinished"),
        };

        /// <summary>
        /// Paths that differ only in the version segment, 15.0 and 16.0.
        /// </summary>
        [SoftwareRegistryKeyAssumption]
        public static readonly string[] OfficeWithSppIndicatorKeysSuffix =
        {
            @"Microsoft\Office\15.0\Registration",
            @"Microsoft\Office\16.0\Registration"
        };

        [SoftwareRegistryKeyAssumption]
        public static readonly string[] OfficeWithSppClickToRunSoftwareKeysPrefix =
        {
            @"Microsoft\Office\15.0\ClickToRun\REGISTRY\MACHINE\Software",
            @"Microsoft\Office\16.0\ClickToRun\REGISTRY\MACHINE\Software"
        };

        /// <summary>
        /// The database file plus two companion names made by appending "-shm" and "-wal" to
        /// StateRepositoryDbFileName.
        /// </summary>
        [WindowsFileAssumption("")]
        public static readonly IEnumerable<string> StateRepositoryFileNames = new List<string>()
        {
            StateRepositoryDbFileName,
            StateRepositoryDbFileName + "-shm",
            StateRepositoryDbFileName + "-wal"
        };
    }
}

/*
 * Holds the Windows names this program uses: relative registry key paths and value names, service
 * names, file and folder names, WMI class, property and method names, OS version numbers and a few
 * numeric codes. Most registry paths carry no hive prefix, so a caller joins them to a root key or
 * to another constant here. Where a constant begins with a backslash it is meant to be appended to
 * a parent by concatenation; where it does not, the caller supplies the separator. Many members
 * carry attributes from Ralsalia.Desktop.Tee whose arguments name the parent directory or key the
 * entry sits under. Composite constants are built by concatenation at compile time.
 */
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Common
{
    public static class Win32Consts
    {
        /// <summary>
        /// Kept in the %NAME% form that Environment.ExpandEnvironmentVariables replaces, so it can
        /// stand at the start of a path string before expansion.
        /// </summary>
        public const string SystemDriveEnvVariable = "%SystemDrive%";
        /// <summary>
        /// Relative to a hive with no HKEY_ prefix, so it must be opened under the local machine
        /// root key; the name under it is SafeModeIndicatorValueName.
        /// </summary>
        [LocalMachineRegistryKeyAssumption] public const string SafeModeIndicatorKey = @"SYSTEM\CurrentControlSet\Control\SafeBoot\Option";
        public const string SafeModeIndicatorValueName = "OptionValue";
        [ServiceNameAssumption] public const string WmiServiceName = "winmgmt";
        [ServiceNameAssumption] public const string VssServiceName = "vss";
        [ServiceNameAssumption] public const string WindowsUpdateServiceName = "wuauserv";
        [ServiceNameAssumption] public const string WindowsModulesInstallerServiceName = "TrustedInstaller";
        [ServiceNameAssumption] public const string MsSoftwareProviderServiceName = "swprv";
        [ServiceNameAssumption] public const string ProgramCompatibilityServiceName = "PcaSvc";
        /// <summary>
        /// No leading backslash; the attribute argument places this folder under "config", the
        /// folder named by SystemHiveFolder.
        /// </summary>
        [SystemDirAssumption("config")] public const string TxRFolder = "TxR";
        [SystemFileAssumption("")] public const string SmiStoreHivePath = @"SMI\Store\Machine\SCHEMA.DAT";
        [SystemDirAssumption("")] public const string SystemHiveFolder = "config";
        /// <summary>
        /// Leading backslash means it is appended to a Windows directory string by plain
        /// concatenation; passing it as the second argument of Path.Combine would return
        /// "\system32" alone, because that argument is rooted.
        /// </summary>
        [WindowsDirAssumption("")] public const string System32Folder = @"\system32";
        [WindowsDirAssumption("")] public const string SysWow64Folder = @"\syswow64";
        [SystemDirAssumption("")] public const string DriversFolder = @"\drivers";
        [SystemFileAssumption("config")]
        public static readonly string[] ComputerHiveNames = {"default", "SAM", "SECURITY", "software", "system", "BCD-Template", "COMPONENTS"};
        [SystemFileAssumption("config")] public const string SystemHiveName = "system";
        [SystemFileAssumption("config")] public const string SoftwareHiveName = "software";
        [SystemFileAssumption("config")] public const string DriversHiveName = "drivers";
        [SystemFileAssumption("config")] public const string DefaultHiveFileName = "default";
        /// <summary>
        /// Evaluates to ".default", the file name with a leading dot.
        /// </summary>
        public const string DefaultHiveKeyName = "." + DefaultHiveFileName;
        public const string HKeyLocalMachineKeyName = "HKEY_LOCAL_MACHINE";
        public const string UserHiveFileName = "ntuser.dat";
        /// <summary>
        /// Unlike ntuser.dat this path includes subfolders, so it must be combined with a base
        /// folder instead of being used as a bare file name.
        /// </summary>
        public const string UserClassesHiveFileName = @"Microsoft\Windows\UsrClass.dat";
        public const string CurrentControlSetPrefix = @"SYSTEM\CurrentControlSet";
        public const string ControlKeyName = "Control";
        public const string SoftwareKeyName = "SOFTWARE";
        /// <summary>
        /// The leading backslash lets it follow a hive or key name directly: SoftwareKeyName plus
        /// this suffix gives "SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall".
        /// </summary>
        [SoftwareRegistryKeyAssumption] public const string SoftwareUninstallKeySuffix = @"\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Repeats the suffix text instead of using SoftwareUninstallKeySuffix, so a change to one
        /// must be made to the other as well.
        /// </summary>
        public const string SoftwareUninstallKey = SoftwareKeyName + @"\Microsoft\Windows\CurrentVersion\Uninstall";
        [SoftwareRegistryKeyAssumption] public const string Wow6432NodeName = "Wow6432Node";
        /// <summary>
        /// Gives "Software\Wow6432Node"; the casing differs from SoftwareKeyName, which does not
        /// matter because registry key names are compared without regard to case.
        /// </summary>
        public const string Wow64Key = @"Software\" + Wow6432NodeName;
        [SoftwareRegistryKeyAssumption] public const string PoliciesKeyName = "Policies";
        /// <summary>
        /// Gives "\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"; the full key on the
        /// next constant repeats this text rather than reusing it, so the two must be kept in step.
        /// </summary>
        [SoftwareRegistryKeyAssumption] public const string SoftwareUninstallWow64KeySuffix = @"\" + Wow6432NodeName +
                                                                                              @"\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string SoftwareUninstallWow64Key = SoftwareKeyName + @"\" + Wow6432NodeName +
                                                        @"\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Has both a leading and a trailing backslash, so the composed keys below end in a
        /// separator and a child key name can be appended directly.
        /// </summary>
        [SoftwareRegistryKeyAssumption] public const string FusionReferencesKeySuffix = @"\Microsoft\Fusion\References\";
        public const string FusionReferencesKey = SoftwareKeyName + FusionReferencesKeySuffix;
        /// <summary>
        /// Gives "Software\Wow6432Node\Microsoft\Fusion\References\".
        /// </summary>
        public const string FusionReferencesWow64Key = Wow64Key + FusionReferencesKeySuffix;
        /// <summary>
        /// Same shape as FusionReferencesKeySuffix, with leading and trailing backslashes, and the
        /// same two compositions follow.
        /// </summary>
        public const string NativeFusionReferencesKeySuffix = @"\Microsoft\.NETFramework\Fusion\References\";
        public const string NativeFusionReferencesKey = SoftwareKeyName + NativeFusionReferencesKeySuffix;
        public const string NativeFusionReferencesWow64Key = Wow64Key + NativeFusionReferencesKeySuffix;
        [SoftwareRegistryKeyAssumption] public const string SoftwareSystemProductsKeySuffix =
            @"\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";
        /// <summary>
        /// Gives "SOFTWARE" followed by the products path; InstallPropertiesSubKeyName names a
        /// child key beneath each entry found there.
        /// </summary>
        public const string SoftwareSystemProductsKey = SoftwareKeyName + SoftwareSystemProductsKeySuffix;
        public const string InstallPropertiesSubKeyName = "InstallProperties";
        [SystemRegistryKeyAssumption("")] public const string DriverDatabaseSubKeyName = "DriverDatabase";
        public const string OemInfMapValueName = "OemInfMap";
        /// <summary>
        /// No leading backslash, so a caller must add a separator when joining it to a SOFTWARE
        /// root.
        /// </summary>
        [SoftwareRegistryKeyAssumption] public const string SoftwareWindowsNtCurrentVersion = @"Microsoft\Windows NT\CurrentVersion";
        public const string WinPeKeyName = "WinPe";
        public const string WinPeVersionValueName = "Version";
        public const string WindowsVersionValueName = "CurrentVersion";
        public const string WindowsMajorVersionValueName = "CurrentMajorVersionNumber";
        public const string WindowsMinorVersionValueName = "CurrentMinorVersionNumber";
        public const string ProductIdName = "ProductId";
        public const string SetupKeyName = "Setup";
        public const string WpaKeyName = "WPA";
        public const string ResourceManagerKeyName = "ResourceManager";
        public const string ResourcePolicyStoreKeyName = "ResourcePolicyStore";
        public const string BuildLabExName = "BuildLabEx";
        public const string TokenFor64Bit = "amd64";
        [SoftwareRegistryKeyAssumption] public const string SoftwareProtectionPlatformKeyPath = @"Microsoft\Windows NT\CurrentVersion\SoftwareProtectionPlatform";
        public const string ServiceSessionIdValue = "ServiceSessionId";
        /// <summary>
        /// Evaluates to "Setup\Pid"; PidKeyLocalPath prefixes "SYSTEM\" to give "SYSTEM\Setup\Pid".
        /// </summary>
        [SystemRegistryKeyAssumption("")] public const string PidKeySuffix = SetupKeyName + @"\Pid";
        public const string PidKeyLocalPath = @"SYSTEM\" + PidKeySuffix;
        /// <summary>
        /// The attribute argument spells out the same "Setup\Pid" as PidKeySuffix, so renaming
        /// either key part means updating both.
        /// </summary>
        [SystemRegistryValueAssumption(SetupKeyName+@"\Pid")] public const string PidValueName = "Pid";
        /// <summary>
        /// Leading backslash lets it follow a SYSTEM hive root directly; the value read there is
        /// DefaultControlSetValue.
        /// </summary>
        [SystemRegistryKeyAssumption("")] public const string DefaultControlSetKey = @"\Select";
        [SystemRegistryValueAssumption(@"\Select")] public const string DefaultControlSetValue = "Default";
        [LocalMachineRegistryKeyAssumption] public const string SessionManagerRegistryPath = @"SYSTEM\CurrentControlSet\Control\Session Manager";
        public const string WindowsUpdateRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update";
        /// <summary>
        /// The same path as WindowsUpdateRegistryPath with "\RebootRequired" added; the text is
        /// repeated, not composed.
        /// </summary>
        public const string WindowsUpdateRebootRequiredRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
        public const string PendingRenamesValueName = "PendingFileRenameOperations";
        public const string BootExecuteValueName = "BootExecute";
        public const string WindowsUpdateOptionsValueName = "AUOptions";
        [SoftwareRegistryKeyAssumption] public const string DisableMsiKeySuffix = @"Policies\Microsoft\Windows\Installer";
        /// <summary>
        /// Gives "Software\Policies\Microsoft\Windows\Installer"; the value name under it is
        /// DisableMsiValue.
        /// </summary>
        public const string DisableMsiKey = @"Software\" + DisableMsiKeySuffix;
        public const string DisableMsiValue = "DisableMSI";
        [SoftwareRegistryKeyAssumption] public const string SppKeySuffix = @"Microsoft\Windows NT\CurrentVersion\SPP";
        /// <summary>
        /// Gives "Microsoft\Windows NT\CurrentVersion\SPP\Clients".
        /// </summary>
        [SoftwareRegistryKeyAssumption] public const string SppClientsKeySuffix = SppKeySuffix + @"\Clients";
        [LocalMachineRegistryKeyAssumption] public const string EnumRegistryPath = @"SYSTEM\CurrentControlSet\Enum";
        /// <summary>
        /// The attribute argument states the parent: joined with a backslash this gives
        /// "SYSTEM\CurrentControlSet\Enum\STORAGE\VolumeSnapshot".
        /// </summary>
        [LocalMachineRegistryKeyAssumption(@"SYSTEM\CurrentControlSet")] 
        public const string VolumeSnapshotEnumSuffix = @"Enum\STORAGE\VolumeSnapshot";
        [LocalMachineRegistryKeyAssumption(@"SYSTEM\CurrentControlSet")] 
        public const string StorageEnumSuffix = @"Enum\STORAGE";
        [LocalMachineRegistryKeyAssumption(@"SYSTEM\CurrentControlSet")] 
        public const string StorageDeviceClassSuffix = @"Control\DeviceClasses\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}";
        [LocalMachineRegistryKeyAssumption(@"SYSTEM\CurrentControlSet")]
        public const string VssDiagSppSuffix = @"services\VSS\Diag\SPP";
        [LocalMachineRegistryKeyAssumption(@"SYSTEM\CurrentControlSet")]
        public const string VssDiagSystemRestoreSuffix = @"services\VSS\Diag\SystemRestore";
        public const string CompatibleIDValueName = "CompatibleIDs";
        public const string HardwareIDValueName = "HardwareID";
        public const string DeviceClassValueName = "Class";
        [LocalMachineRegistryKeyAssumption]
        public const string ControlClassPrefix = @"SYSTEM\CurrentControlSet\Control\Class";
        public const string SampleClassGuid = "{4D36E967-E325-11CE-BFC1-08002BE10318}";
        public const string SystemBootDevice = "SystemBootDevice";
        public const string MachineRegistryRoot = "MACHINE";
        /// <summary>
        /// These three entries share the same FileAssumption arguments; only
        /// SystemVolumeInformationDirName passes true as the last argument.
        /// </summary>
        [FileAssumption("c:\\", "", false)] public const string PageFileName = "pagefile.sys";
        [FileAssumption("c:\\", "", false)] public const string NtldrFileName = "ntldr";
        [FileAssumption("c:\\", "", false)] public const string SwapFileName = "swapfile.sys";
        [FileAssumption("c:\\", "", false)] public const string HibernationFileName = "hiberfil.sys";
        public const string BootStatFileName = "bootstat.dat";
        [FileAssumption("c:\\", "", true)] public const string SystemVolumeInformationDirName = "System Volume Information";
        public const string LocalServiceSid = "s-1-5-19";
        public const int MaxSizeOfWellKnownSid = 10;
        public const string SetupApiLogSuffixXP = "setupapi.log";
        /// <summary>
        /// Includes the "inf" subfolder below the Windows directory, while the XP constant above is
        /// a bare file name.
        /// </summary>
        [WindowsFileAssumption("")] public const string SetupApiLogSuffixWin7 = @"inf\setupapi.dev.log";
        [WmiClassAssumption] public const string WindowsUpdateWmiClass = "Win32_QuickFixEngineering";
        public const string WindowsUpdatePublisher = "Microsoft Corporation";
        [WmiClassAssumption] public const string HWDeviceWmiClass = "Win32_PnPEntity";
        /// <summary>
        /// The two repository suffixes differ only by the trailing "fs" folder and both sit below
        /// the system directory, as the attributes state.
        /// </summary>
        [SystemDirAssumption("")] public const string WmiRepositorySuffixXp = @"wbem\repository\fs";
        [SystemDirAssumption("")] public const string WmiRepositorySuffix7 = @"wbem\repository";
        public const string PrefetchFileExtension = ".pf";
        /// <summary>
        /// Evaluates to "*.pf", a search pattern for Directory.GetFiles-style calls.
        /// </summary>
        public const string PrefetchFileWildcard = "*" + PrefetchFileExtension;
        public const string PrefetchDirName = "Prefetch";
        /// <summary>
        /// Major and minor numbers are combined in pairs: VistaMajor with the minor constants below
        /// spans Vista through 8.1 (6.0 to 6.3), while Win10Major has no minor constant of its own.
        /// </summary>
        public const int WinXpMajor = 5;
        public const int VistaMajor = 6;
        public const int Win10Major = 10;
        public const int Win81Minor = 3;
        public const int Win8Minor = 2;
        public const int Win7Minor = 1;
        public const int VistaMinor = 0;
        public const string Services = "Services";
        public const string SystemRestoreServiceName = "sr";
        public const string ActiveDirectoryMembersProperty = "memberOf";
        public const string LdapPrefix = "LDAP://";
        public const string SymbolicLinkValue = "SymbolicLinkValue";
        /// <summary>
        /// Evaluates to "\REGISTRY\MACHINE", the native-path form of the machine root.
        /// </summary>
        public const string SymbolicLinkPathPrefix = @"\REGISTRY\" + MachineRegistryRoot;
        [SoftwareRegistryKeyAssumption] public const string AutoRecoverMofsKey = @"Microsoft\WBEM\CIMOM";
        /// <summary>
        /// The attribute argument ties this value name to AutoRecoverMofsKey, so the value is read
        /// under that key.
        /// </summary>
        [SoftwareRegistryValueAssumption(AutoRecoverMofsKey)] public const string AutoRecoverMofsValue = "Autorecover MOFs";
        public const string TaskbarCreatedMessageName = "TaskbarCreated";
        public const string Windows7ProgramFilesSuffix = "Program Files";
        public const string Windows7ProgramFilesX86Suffix = "Program Files (x86)";
        [SoftwareRegistryKeyAssumption] public const string UpgradeCodesKeyPrefix = @"Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes";
        [WindowsDirAssumption("")] public const string SideBySideDir = @"\winsxs";
        /// <summary>
        /// The attribute places this folder under SideBySideDir, so it joins as "\winsxs" plus a
        /// separator plus "manifests".
        /// </summary>
        [WindowsDirAssumption(SideBySideDir)] public const string ManifestsDirName = "manifests";
        /// <summary>
        /// Evaluates to "\winsxs\pending.xml", with a leading backslash for appending to a Windows
        /// directory.
        /// </summary>
        public const string PendingXmlPath = SideBySideDir + @"\pending.xml";
        [SoftwareRegistryKeyAssumption] public const string DotNetVersionsPath = @"Microsoft\NET Framework Setup\NDP";
        public const string DotNetVersionValueName = "Version";
        public const string DotNetServicePackValueName = "SP";
        /// <summary>
        /// Numbers stored in a service key's Start value: 0 for boot, 3 for manual and 4 for
        /// disabled; the other Start numbers have no constant here.
        /// </summary>
        public const int ServiceStartDisabled = 4;
        public const int ServiceStartManual = 3;
        public const int ServiceStartBoot = 0;
        [LocalMachineRegistryKeyAssumption] public const string ServicesPostfix = @"SYSTEM\CurrentControlSet\Services";
        public const string ServiceStartValueName = "Start";
        public const string ShellKeyName = "shell";
        public const string ShellCommandKeyName = "command";
        [LocalMachineRegistryKeyAssumption] public const string Com3KeyPath = @"SOFTWARE\Microsoft\COM3";
        /// <summary>
        /// The attribute ties this value name to Com3KeyPath.
        /// </summary>
        [LocalMachineRegistryValueAssumption(Com3KeyPath)] public const string ComPlusEnabledValueName = "Com+Enabled";
        public const string EnhancedKeyUsageOidValue = "2.5.29.37";
        public const string EncryptingFileSystemOidValue = "1.3.6.1.4.1.311.10.3.4";
        public const string ControlPnpKeySuffix = @"Control\Pnp";
        public const string DisableCddbValueName = "DisableCDDB";
        public const string DontStartRawDevicesValueName = "DontStartRawDevices";
        public const string DownlevelDirectoryName = "downlevel";
        public const string DriverPackagesKeyName = "DriverPackages";
        public const string ConfigurationsKeyName = "Configurations";
        [WindowsDirAssumption("")] public const string SoftwareDistributionSuffix = "SoftwareDistribution";
        [LocalMachineRegistryKeyAssumption] public const string MicrosoftUpdatesKey = @"SOFTWARE\Microsoft\Updates";
        /// <summary>
        /// A name prefix, not a full key name.
        /// </summary>
        public const string MicrosoftUpdateExeVolatilePrefix = "updateexevolatile";
        public const string Win81BuildExSubString = "winblue";
        public const string WePosKeyName = "WEPOS";
        public const string PosReady2009KeyName = "POSReady";
        /// <summary>
        /// Written with a backslash as in a WMI namespace path for ManagementScope.
        /// </summary>
        public const string RootWmiManagementScope = @"root\WMI";
        public const string DefaultWindowsInstallationObjectName = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";
        public const uint BcdBootMgrObject_DefaultObject = 0x23000003;
        public const uint BcdLibraryDevice_ApplicationDevice = 0x11000001;
        /// <summary>
        /// Evaluates to "Control\ProductOptions", relative to a control set key.
        /// </summary>
        public const string ProductSuiteKeySufix = @"Control\"+@"ProductOptions";
        public const string ProductSuiteValueName = "ProductSuite";
        public const string ProductSuiteEmbeddedValue = "EmbeddedNT";
        [WmiClassAssumption] public const string WmiNetworkAdapterConfiguration = "Win32_NetworkAdapterConfiguration";
        [WmiClassAssumption] public const string WmiNetworkAdapter = "Win32_NetworkAdapter";
        public const string WmiPhysicalAdapter = "PhysicalAdapter";
        public const string WmiMACAddress = "MACAddress";
        public const string WmiDHCPEnabled = "DHCPEnabled";
        public const string WmiIPAddress = "IPAddress";
        public const string WmiIPSubnet = "IPSubnet";
        public const string WmiCaption = "Caption";
        public const string WmiDefaultIPGateway = "DefaultIPGateway";
        public const string WmiIpEnabled = "IPEnabled";
        public const string WmiDNSServerSearchOrder = "DNSServerSearchOrder";
        public const string WmiSubnetMask = "SubnetMask";
        public const string WmiGatewayCostMetric = "GatewayCostMetric";
        public const string WmiWINSPrimaryServer = "WINSPrimaryServer";
        public const string WmiWINSecondaryServer = "WINSSecondaryServer";
        /// <summary>
        /// Method names defined by the Win32_NetworkAdapterConfiguration WMI class, given as the
        /// method name argument of a WMI method invocation.
        /// </summary>
        public const string WmiMethodEnableStatic = "EnableStatic";
        public const string WmiMethodEnableDHCP = "EnableDHCP";
        public const string WmiMethodSetGateways = "SetGateways";
        public const string WmiMethodSetDNSServerSearchOrder = "SetDNSServerSearchOrder";
        public const string WmiMethodSetWINSServer = "SetWINSServer";
    }
}

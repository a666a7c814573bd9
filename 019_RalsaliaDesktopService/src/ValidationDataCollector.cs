/*
 * Builds one ValidationData snapshot of the machine: domain membership and channel, pending update
 * state, profile folders on disk that the registry doesn't list, whether a BCD store exists, which
 * driver search directories are missing, license status and firmware features.
 * CollectValidationData is the only entry point; it creates a fresh instance whose constructor
 * resolves the Windows directory and its volume. Go then runs each builder once, in the order of
 * the object initializer. Profile lookups go through a profile lore created with
 * NoUserClassification, so only its any-user, builtin and global data are consulted.
 */
using System;
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Collects validation data for debugging a remote computer.
    /// </summary>
    public class ValidationDataCollector
    {
        private static ILogger logger = LogFactory.GetLogger(typeof(ValidationDataCollector));

        /// <summary>
        /// Created at field initialization, before the constructor body runs; the unclassified mode
        /// is enough because only GetAllUsers, GetBuiltinUsers, DefaultUserProfile and
        /// ProfilesDirectory are used.
        /// </summary>
        private IUserProfileLore profileLore = T.Self.CreateUserProfileLore(UserProfileLoreType.NoUserClassification);
        private Common.IWin32FileSystem win32FileSystem = T.Self.GetWin32FileSystem();
        private IVolatileConfiguration volatileConfig = T.Self.GetVolatileConfiguration();
        
        private string windowsDir;
        private string systemVolume;

        /// <summary>
        /// BcdSuffix has a leading separator and EfiBcdSuffix has none; both are joined onto
        /// systemVolume by PathUtils.FullPath.
        /// </summary>
        private const string BcdSuffix = @"\BOOT\BCD";
        private const string EfiBcdSuffix = @"EFI\Microsoft\Boot\BCD";

        public static ValidationData CollectValidationData()
        {
            return new ValidationDataCollector().Go();    
        }

        private ValidationDataCollector()
        {
            windowsDir = T.Self.GetPathLore().GetPath(SpecialPath.WindowsDir);
            // This volume root is the base for both BCD paths checked in
            // BuildReadyForMigrationStatus.
            systemVolume = PathUtils.VolumeDirectory(windowsDir);
        }
        
        private ValidationData Go()
        {
            logger.TraceFormat("CollectValidationData");
            // Initializer expressions run top to bottom, so a builder that throws stops the
            // collection and no partial ValidationData is returned.
            ValidationData data = new ValidationData() {
                DomainStatus = BuildDomainStatus(),
                PendingUpdatesStatus = BuildPendingUpdatesStatus(),
                AbandonedUserProfiles = CollectAbandonedUserProfiles(),
                ReadyForMigrationStatus = BuildReadyForMigrationStatus(),
                DevicePathStatus = BuildDevicePathStatus(),
                WindowsLicense = T.Self.GetCachedWindowsLicenseStatus(),
                OfficeLicense = T.Self.CollectOfficeLicenseStatus(),
                ComputerFeatureSet = BuildComputerFeatureSet()
            };
            logger.TraceFormat("CollectValidationData done");
            return data;
        }

        private ComputerFeatureSet BuildComputerFeatureSet()
        {
            logger.TraceFormat("BuildComputerFeatureSet");
            return new ComputerFeatureSet() {
                   SupportsX64 = T.Self.IsX64Cpu(),
                   SecureBoot = IsSecureBootEnabled(),
                   IsUefi = IsUefiOn()
                                            };
        }

        private bool IsUefiOn()
        {
            UInt32 size;
            // With an empty name and an empty GUID the call reports ERROR_INVALID_FUNCTION on
            // legacy BIOS systems; any other result, including other errors, is read as UEFI.
            int errorLast = T.Self.GetWin32Api().GetFirmwareEnvironmentVariable(string.Empty, Guid.Empty, null, out size);  
            return (errorLast != Win32Defs.ERROR_INVALID_FUNCTION);  
        }

        private bool IsSecureBootEnabled()
        {
            string keyPath = PathUtils.FullPath(@"system", @"\CurrentControlSet\Control\SecureBoot\State");
            using (INativeKey key = OpenSubKey(keyPath))
            {
                // A missing key or value counts as Secure Boot off; only a nonzero
                // UEFISecureBootEnabled DWORD counts as on.
                if (key == null)
                {
                    logger.TraceFormat("GetSecureBootStatus: Didn't find SecureBoot key {0}, returning false", keyPath);
                    return false;
                }
                NativeRegistryValue value = key.GetValue("UEFISecureBootEnabled");
                if (value == null)
                {
                    logger.TraceFormat("GetSecureBootStatus: Didn't find SecureBoot value, returning false");
                    return false;
                }
                return NativeRegistryValue.AsDword(value) != 0;
            }
        }

        private DomainStatus BuildDomainStatus()
        {
            logger.TraceFormat("BuildDomainStatus");
            DomainStatus status = new DomainStatus() {
                InDomain = T.Self.InDomain()
            };
            // TrustedChannel is queried only for domain members; otherwise it keeps its default
            // value.
            if (status.InDomain) 
            {
                status.TrustedChannel = T.Self.TrustedChannel();
            }
            
            return status;
        }

        private PendingUpdatesStatus BuildPendingUpdatesStatus()
        {
            IWindowsUpdateInterviewer interviewer = T.Self.GetWindowsUpdateInterviewer();
            PendingUpdatesStatus status = new PendingUpdatesStatus() {
                                            PendingRegistryRenames = interviewer.HavePendingRegistryRenames(),
                                            PendingXmlExists = interviewer.IsPendingComponentReboot()
                                        };
            return status;
        }
        
        private string[] CollectAbandonedUserProfiles()
        {
            HashSet<string> filesOnDisk = CollectProfilesOnDisk();
            IEnumerable<string> profilesInRegisty = CollectProfilesFromRegistry();
            // Set difference: folders under the profiles directory whose lowercased names match no
            // registry-known profile folder name. Example: disk {public, default, user1, olduser}
            // minus registry {user1, public, default} leaves {olduser}.
            filesOnDisk.ExceptWith(profilesInRegisty);
            
            return new List<string>(filesOnDisk).ToArray();
        }
        
        private HashSet<string> CollectProfilesOnDisk()
        {
            HashSet<string> profiles = new HashSet<string>();
            foreach (Win32Defs.FileSystemEntryInfo entry in PathsInProfileDirectory())
            {
                // Only real directories count; reparse points such as junctions are skipped so
                // that aliases of other folders aren't reported.
                if (FileInformation.IsDirectory(entry) && !FileInformation.IsReparsePoint(entry))
                {
                    // Lowercased because the set uses the default case-sensitive comparer;
                    // ProfileDirToUser lowercases the registry side the same way so the two sides
                    // compare.
                    profiles.Add(entry.cFileName.ToLowerInvariant());
                }
            }
            return profiles;
        }

        private IEnumerable<Win32Defs.FileSystemEntryInfo> PathsInProfileDirectory()
        {
            return T.Self.GetDirectoryEnumerable(profileLore.ProfilesDirectory(), "*");
        }

        private IEnumerable<string> CollectProfilesFromRegistry()
        {
            List<string> profiles = new List<string>();
            // Only the last path segment of each profile path is kept, so a registry profile
            // matches a disk folder by name alone.
            foreach (string profileDir in profileLore.GetAllUsers())
                profiles.Add(ProfileDirToUser(profileDir));
            foreach (string profileDir in profileLore.GetBuiltinUsers())
                profiles.Add(ProfileDirToUser(profileDir));
            // The default user's folder is added separately so that it is never reported as
            // abandoned.
            profiles.Add(ProfileDirToUser(profileLore.DefaultUserProfile()));
            return profiles;
        }

        // For local users the profile directory name is the same as the user name (well, it should).
        private string ProfileDirToUser(string path)
        {
            return PathUtils.FileName(path).ToLowerInvariant(); 
        }

        private ReadyForMigrationStatus BuildReadyForMigrationStatus()
        {
            string bcd = PathUtils.FullPath(systemVolume, BcdSuffix);
            string efiBcd = PathUtils.FullPath(systemVolume, EfiBcdSuffix);
            ReadyForMigrationStatus status = new ReadyForMigrationStatus() {
                BcdReady = win32FileSystem.FileExists(bcd) || win32FileSystem.FileExists(efiBcd)
            };
            return status;
        }

        private DevicePathStatus BuildDevicePathStatus()
        {
            DevicePathStatus status = new DevicePathStatus();
            string devicePath = GetWindowsDevicePath();
            string userDefinedDriverStorePath = volatileConfig.GetStringValue("UserDefinedDriverStore");
            // Both sources become expanded, case-insensitive directory sets, so duplicate and
            // empty entries collapse.
            HashSet<string> devicePathComponents = CollectDirs(devicePath);
            HashSet<string> userDefinedDriverStoreComponents = CollectDirs(userDefinedDriverStorePath);

            string windowsInf = PathUtils.FullPath(windowsDir, @"Inf");
            // Case-insensitive but otherwise exact string match against the expanded DevicePath
            // entries.
            status.MissingWindowsInfFromDevicePath = !devicePathComponents.Contains(windowsInf);
            // Each array lists the entries that DirectoryExists reported absent.
            status.MissingWindowsDevicePath = RemoveExistingDirs(devicePathComponents);
            status.MissingMirageDevicePath = RemoveExistingDirs(userDefinedDriverStoreComponents);
            return status;
        }

        private HashSet<string> CollectDirs(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new HashSet<string>();
            }
            // Example: %SystemRoot%\Inf;;D:\Drivers splits into two entries, with the empty one
            // dropped, and expands to C:\Windows\Inf and D:\Drivers when SystemRoot is C:\Windows.
            string[] components = value.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);
            HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string component in components)
            {
                // The driver library test runs on the unexpanded text, so it only catches entries
                // that literally end with the suffix.
                if (!IsDriverLibraryPath(component))
                {
                    dirs.Add(T.Self.ExpandEnvironmentVariables(component));
                }
            }
            return dirs;
        }

        private static bool IsDriverLibraryPath(string path)
        {
            // The suffix is a separator followed by the WDL and Drv segments joined by
            // PathUtils.FullPath.
            string driverLibrarySuffix = @"\" + PathUtils.FullPath(@"WDL", @"Drv");
            return path.EndsWith(driverLibrarySuffix, StringComparison.OrdinalIgnoreCase);
        }

        private string[] RemoveExistingDirs(IEnumerable<string> values)
        {
            List<string> missingDirs = new List<string>();
            foreach (string dir in values)
            {
                try
                {
                    // A directory whose check throws is logged and left out of the result, so it
                    // is reported neither as present nor as missing.
                    if (!win32FileSystem.DirectoryExists(dir))
                    {
                        missingDirs.Add(dir);
                    }
                }
                catch (Exception e)
                {
                    logger.WarnFormat("Failed to check if directory {0} exists, error: {1}", dir, e.Message);
                }
            }

            return missingDirs.ToArray();
        }

        // Returns the value of: HKLM\Software\Microsoft\Windows\CurrentVersion\DevicePath
        // Returns null if the key doesn't exist.
        private string GetWindowsDevicePath()
        {
            string windowsKey = PathUtils.FullPath(@"software", @"\Microsoft\Windows\CurrentVersion");
            using (INativeKey key = OpenSubKey(windowsKey))
            {
                if (key == null)
                {
                    // A missing key yields null, which CollectDirs turns into an empty set.
                    return null;
                }
                NativeRegistryValue value = key.GetValue("DevicePath");
                return NativeRegistryValue.AsString(value);
            }
        }

        private INativeKey OpenSubKey(string path)
        {
            // Read-only; the callers above treat a null result as a missing key.
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.Read);
        }
    }
}

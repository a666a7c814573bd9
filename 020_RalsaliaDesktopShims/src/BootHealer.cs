using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using System;
using Ralsalia.Common.SerializedObjects;
using System.Collections.Generic;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Keeps a boot-critical storage driver from the live system in the merged hives: its driver
    /// file, its CriticalDeviceDatabase entry and its service key. This lets the restored system
    /// start on this hardware.
    /// </summary>
    public class BootHealer
    {
        private string[] ids;
        private string loadedMergedSystemHive;
        private string loadedMergedSoftwareHive;
        private string localCriticalDbPath;
        private HashSet<string> blackListedServices;

        private IPivotDrafter pivotDrafter;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BootHealer));

        public static bool InjectLocalCriticalController(
            string[] ids,
            string loadedMergedSystemHive,
            string loadedMergedSoftwareHive,
            IPivotDrafter pivotDrafter)
        {
            return new BootHealer(ids, 
                loadedMergedSystemHive,
                loadedMergedSoftwareHive,
                pivotDrafter).Go();            
        }

        public BootHealer(string[] ids,
            string loadedMergedSystemHive, 
            string loadedMergedSoftwareHive,
            IPivotDrafter pivotDrafter)
        {
            this.ids = ids;
            this.loadedMergedSystemHive = loadedMergedSystemHive;
            this.loadedMergedSoftwareHive = loadedMergedSoftwareHive;
            // The leading backslash in the second part relies on PathUtils.FullPath joining
            // without doubling separators, the same way the suffixes below are joined.
            this.localCriticalDbPath = PathUtils.FullPath(
                @"System\CurrentControlSet", @"\Control\CriticalDeviceDatabase");
            this.pivotDrafter = pivotDrafter;
            InitBlacklistedServices();
        }

        public bool Go()
        {
            if (!CompatibleOs())
            {
                return false;
            }

            string serviceName;
            foreach (string id in ids)
            {
                // ids are tried in order, and the first one that is not blacklisted and has a
                // usable database entry decides the result; later ids are never tried, even if
                // injection fails.
                if (MatchedId(id, out serviceName))
                {
                    if(blackListedServices.Contains(serviceName))
                    {
                        logger.DebugFormat("Not using {0} as it is blacklisted", serviceName);
                        continue;
                    }
                    // The steps short-circuit: an untrusted or missing driver stops before any
                    // registry merge happens.
                    return (InjectDriverFile(serviceName) 
                        && InjectBootCritical(id) 
                        && InjectService(serviceName));
                }
            }
            return false;
        }

        private bool CompatibleOs()
        {
            // Both sides XP skips the bitness check. Mixing XP with a later version is always
            // refused because the boot-critical mechanisms differ.
            if(BothXpAny())
            {
                return true;
            }
            if(OneIsXpAny())
            {
                return false;
            }
            // A driver from a 32-bit system cannot start a 64-bit one, and the reverse is also
            // true.
            return SameBitness();
        }

        private bool OneIsXpAny()
        {
            OSVersion softwareVersion = T.Self.GetOsFamilyVersion("software");
            OSVersion loadedVersion = T.Self.GetOsFamilyVersion(loadedMergedSoftwareHive);
            return OsVersionUtils.IsXpAny(softwareVersion) !=
                OsVersionUtils.IsXpAny(loadedVersion);
        }

        private bool BothXpAny()
        {
            OSVersion softwareVersion = T.Self.GetOsFamilyVersion("software");
            OSVersion loadedVersion = T.Self.GetOsFamilyVersion(loadedMergedSoftwareHive);
            return OsVersionUtils.IsXpAny(softwareVersion) &&
                OsVersionUtils.IsXpAny(loadedVersion);
        }

        private bool SameBitness()
        {
            return T.Self.Is64BitHive("software") 
                == T.Self.Is64BitHive(loadedMergedSoftwareHive);
        }

        private bool Is64Bit()
        {
            return T.Self.Is64BitHive("software");
        }

        private bool InjectDriverFile(string serviceName)
        {
            string imagePath = GetImagePath(serviceName);
            if(null == imagePath)
            {
                return false;
            }

            if(!HandleTrust(imagePath))
            {
                return false;
            }
            logger.InfoFormat("Preserving {0}", imagePath);
            // Undoes any scheduled deletion of the driver file. It is also moved back from
            // Windows.Old after boot in case it was relocated there.
            pivotDrafter.UndoDeleteAfterBoot(imagePath);
            RescueFileFromWindowsOld(imagePath);
            return true;
        }

        private void RescueFileFromWindowsOld(string imagePath)
        {
            // For example, C:\Windows\System32\drivers\x.sys maps to
            // C:\Windows.Old\Windows\System32\drivers\x.sys.
            string rescueFile = PathUtils.FullPath(
                                    T.Self.GetSystemVolume(),
                                    "Windows.Old",
                                    PathUtils.PathWithoutVolume(imagePath));
            pivotDrafter.MoveFileAfterBoot(rescueFile, imagePath);
        }

        private bool HandleTrust(string imagePath)
        {
            if (T.Self.VerifyTrustByEmbeddedSignature(imagePath))
            {
                return true;
            }
            string catFile = T.Self.VerifyTrustByCatalog(imagePath);
            if (null != catFile)
            {
                // catalog file based trust!
                RedeemFile(catFile);
                return true;
            }
            // Unsigned drivers are accepted only on 32-bit systems; 64-bit systems refuse to load
            // them.
            if (Is64Bit())
            {
                // 64 bit drivers must be signed or have a valid catalog
                return false;
            }
            return true;
        }

        private void RedeemFile(string catFile)
        {
            string folder = PathUtils.DirName(catFile);
            string filename = PathUtils.FileName(catFile);
            // The catalog is copied under a prefixed name (for example, oem1.cat becomes
            // mirage_boot_oem1.cat), which keeps a separate copy next to the original. The false
            // argument allows overwriting an existing copy.
            string newFilename = string.Format("{0}{1}", "mirage_boot_", filename);
            T.Self.GetWin32FileSystem().CopyFile(
                catFile,
                PathUtils.FullPath(folder, newFilename),
                false);
        }

        private bool InjectBootCritical(string id)
        {
            // The empty sieve filters nothing, so the whole database entry is copied.
            IHiveSieve sieve = T.Self.CreateEmptyHiveSieve();
            string bootCriticalSuffix = PathUtils.FullPath(
                    @"\Control\CriticalDeviceDatabase", 
                    ConvertIdToRegFormat(id));
            logger.InfoFormat("Preserving boot critical entry {0}", bootCriticalSuffix);
            MergeFromLocal(bootCriticalSuffix, sieve); 
            return true;
        }

        private void MergeFromLocal(string suffix, IHiveSieve sieve)
        {
            T.Self.MergeRegistry(
                @"System\CurrentControlSet",
                this.loadedMergedSystemHive,
                suffix,
                sieve);
        }

        private bool InjectService(string serviceName)
        {
            // The enum subkey is filtered out, so the live system's device enumeration is not
            // copied into the merged hive.
            IHiveSieve sieve = T.Self.CreateFilterSuffixHiveSieve(@"\enum");
            string servicesSuffix = PathUtils.FullPath(@"\Services", serviceName);
            logger.InfoFormat("Preserving service {0}", servicesSuffix);
            MergeFromLocal(servicesSuffix, sieve);
            return true;
        }

        private INativeKey OpenServiceKey(string serviceName)
        {
            string path = PathUtils.FullPath(
                @"System\CurrentControlSet", @"\Services", serviceName);
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path,
                Win32Defs.RegSAM.Read);
        }

        private string GetImagePath(string serviceName)
        {
            using (INativeKey serviceKey = OpenServiceKey(serviceName))
            {
                return GetImagePath(serviceName, serviceKey);
            }
        }

        private string GetImagePath(string serviceName, INativeKey serviceKey)
        {
            if(null == serviceKey)
            {
                logger.WarnFormat("Could not find a service named [{0}]", serviceName);
                return null;
            }
            string imagePathFromRegistry = NativeRegistryValue.AsString(serviceKey.GetValue("ImagePath"));

            // Only a missing value falls back to drivers\<service>.sys. An empty string is passed
            // on to normalization.
            if(null == imagePathFromRegistry) // May be empty
            {
                return DefaultImagePath(serviceName);
            }
            return T.Self.NormalizeImagePath(imagePathFromRegistry);
        }

        private string DefaultImagePath(string serviceName)
        {
            // Uses the future system's directory, the one being restored, not the live one.
            string folder = T.Self.GetFutureSystem().SystemDirectory;
            return string.Format(@"{0}\{1}\{2}.{3}", 
                folder, 
                "drivers", 
                serviceName,
                "sys");
        }

        private bool MatchedId(string id, out string serviceName)
        {
            serviceName = null;

            string criticalKey = PathUtils.FullPath(
                    localCriticalDbPath, 
                    ConvertIdToRegFormat(id));
            using (INativeKey key = T.Self.OpenNativeKey(
                Win32Defs.HKEY_LOCAL_MACHINE, criticalKey,
                Win32Defs.RegSAM.Read))
            {
                if (null == key)
                {
                    return false;
                }
                return MatchedKey(key, out serviceName);
            }
        }

        private bool MatchedKey(INativeKey key, out string serviceName)
        {
            serviceName = NativeRegistryValue.AsString(key.GetValue("Service"));
            if (null == serviceName)
            {
                logger.WarnFormat("Boot critical entry {0} does not contain a service name", key.SafeObjectName());
                return false;
            }
            // Entries with filter drivers are rejected because only the single named service would
            // be kept, and the filters it needs would be missing.
            if (null != key.GetValue("UpperFilters"))
            {
                logger.WarnFormat("Boot critical entry {0} contain a upper filter name", key.SafeObjectName());
                return false;
            }
            if (null != key.GetValue("LowerFilters"))
            {
                logger.WarnFormat("Boot critical entry {0} contain a lower filter name", key.SafeObjectName());
                return false;
            }
            return true;
        }

        private static string ConvertIdToRegFormat(string id)
        {
            // Database keys encode backslashes as '#', for example "PCI\VEN_1" becomes
            // "PCI#VEN_1".
            return id.Replace('\\', '#');            
        }

        private void InitBlacklistedServices()
        {
            string blacklist = T.Self.GetConfiguration().GetConfigString(
                "bootHealerBlacklist");
            // Semicolon-separated and compared without case; empty entries such as ";;" are
            // dropped. The call throws if the setting is null.
            string[] blackListArr = blacklist.Split(new string[] {";"}, StringSplitOptions.RemoveEmptyEntries);
            blackListedServices = new HashSet<string>(blackListArr, StringComparer.OrdinalIgnoreCase);
        }
    }
}

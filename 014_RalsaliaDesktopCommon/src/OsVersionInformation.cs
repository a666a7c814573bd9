/*
 * Determines which Windows release a registry hive holds by reading values under
 * HKEY_LOCAL_MACHINE: the CurrentVersion numbers, ProductOptions, WinPE and BuildLabEx. It also
 * reports a few properties of the running system. GetVersionInformation supplies the version
 * numbers and Is64BitHive supplies the bitness. The family and specific lookups share the mapping
 * from numbers to OSVersion values, including HandleVistaMajor, and the specific lookup adds WinPE
 * and embedded checks before that mapping. String reads go through SafeGetStringValue, so a
 * missing value or a read error comes back as an empty string rather than an exception.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Common
{
    public class OsVersionInformation
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(OsVersionInformation));

        /// <summary>
        /// Maps the hive to a family only, with no WinPE or embedded checks, unlike the
        /// two-argument GetSpecificOsVersion. Example: CurrentVersion "6.1" with a BuildLabEx
        /// containing "amd64" gives major 6 and minor 1, and so Win7x64.
        /// </summary>
        public static OSVersion GetOsFamilyVersion(string softwareHive)
        {
            int major;
            int minor;
            GetVersionInformation(softwareHive, out major, out minor);

            bool is64BitHive = Is64BitHive(softwareHive);

            switch (major)
            {
                // Every major 5 release maps to XP, whether client or server.
                case 5:
                    return OSVersion.XP;

                // Every major 10 release maps to the Win10 values.
                case 10:
                    return is64BitHive ? OSVersion.Win10x64 : OSVersion.Win10;
                    }

            // Any major other than 5 or 10 falls through to here, so the minor alone decides the
            // result.
            return HandleVistaMajor(minor, is64BitHive);
                }

        public static OSVersion GetSpecificOsVersion()
        {
            // Uses the fixed hive names "system" and "software" rather than caller-supplied ones.
            var currentSystemControlSet = T.Self.CreateBeeKeeper().GetDefaultControlSet("system");
            return T.Self.GetSpecificOsVersion("software", currentSystemControlSet);
        }

        /// major & minor are defined by GetVersionInformation(softwareHive, out major, out minor)
        public static OSVersion GetSpecificOsVersion(string softwareHive, string systemHiveWithControlSet)
        {
            // WinPE is checked first and returns before any version value is read, so a WinPE hive
            // never reaches the version parsing below.
            if (IsWinPe(softwareHive))
            {
                return OSVersion.WinPe;
            }
            bool embedded = IsEmbedded(systemHiveWithControlSet);
            bool is64BitHive = Is64BitHive(softwareHive);
            int major;
            int minor;
            GetVersionInformation(softwareHive, out major, out minor);
            // Embedded systems are resolved before the family switch, so an embedded hive with
            // major 10 reports Win7Embedded or Win7EmbeddedX64, not Win10.
            if (embedded)
            {
                return GetEmbeddedSpecificVersion(major, minor, is64BitHive);
            }
            
            switch (major)
            {
                case 5:
                    return OSVersion.XP;

                case 10:
                    return is64BitHive ? OSVersion.Win10x64 : OSVersion.Win10;
            }

            return HandleVistaMajor(minor, is64BitHive);
        }

        /// Returns the concrete OS Minor Version for Major=6
        private static OSVersion HandleVistaMajor(int minor, bool is64BitHive)
        {
            // Minors other than 0, 1 and 2 take the default arm, so minor 3, anything larger and
            // negatives all give Win8_1 or Win8_1x64.
            switch (minor)
            {
                case 0:
                    return is64BitHive ? OSVersion.Vistax64 : OSVersion.Vista;
                case 1:
                    return is64BitHive ? OSVersion.Win7x64 : OSVersion.Win7;
                case 2:
                    return is64BitHive ? OSVersion.Win8_0x64 : OSVersion.Win8_0;
                default: //3
                    return is64BitHive ? OSVersion.Win8_1x64 : OSVersion.Win8_1;
            }
        }

        private static OSVersion GetEmbeddedSpecificVersion(int major, int minor, bool is64Bit)
        {
            // Apart from major 5, every embedded system is reported as Win7Embedded (Embedded Standard)
            // whatever its minor.
            switch (major)
            {
                case 5:
                    return OSVersion.XpEmbedded;
                default:
                    switch (minor)
                    {
                        default:
                            return is64Bit ? OSVersion.Win7EmbeddedX64 : OSVersion.Win7Embedded;
                    }
            }
        }

        /// <summary>
        /// Reads the ProductSuite multi-string under the control set's Control\ProductOptions key;
        /// a missing key or a missing value counts as not embedded.
        /// </summary>
        private static bool IsEmbedded(string systemHiveWithControlSet)
        {
            var productOptionsPath = PathUtils.FullPath(systemHiveWithControlSet, @"Control\ProductOptions");
            using (var productOptionsKey = OpenSubKeyForRead(productOptionsPath))
            {
                if (productOptionsKey == null)
                {
                    return false;
                }
                var productSuites = NativeRegistryValue.AsMultiString(productOptionsKey.GetValue("ProductSuite"));
                if (productSuites == null)
                {
                    return false;
                }
                // Needs one entry exactly equal to "EmbeddedNT"; the default string equality is
                // case-sensitive and does not match substrings.
                return productSuites.Contains("EmbeddedNT");
            }
        }

        private static bool IsWinPe(string softwareHive)
        {
            // A missing Version value and a failed read both become an empty string, so both count
            // as not WinPE.
            return !string.IsNullOrEmpty(GetWindowsPeVersion(softwareHive));
        }

        /**
         * @returns true if the hive is Win8 OS or later (i.e. Win8, Win8.1 or Windows 10)
         */
        public static bool IsWin8OrLaterHive(string softwareHive)
        {
            // Relies on the family mapping, so WinPE and embedded hives are judged only by their
            // version numbers.
            OSVersion osVersion = GetOsFamilyVersion(softwareHive);
            return osVersion == OSVersion.Win8_0 || 
                   osVersion == OSVersion.Win8_0x64 ||
                   osVersion == OSVersion.Win8_1 ||
                   osVersion == OSVersion.Win8_1x64 ||
                   osVersion == OSVersion.Win10 ||
                   osVersion == OSVersion.Win10x64;
        }

        public static bool IsXpHive(string softwareHive)
        {
            return GetOsFamilyVersion(softwareHive) == OSVersion.XP;
        }

        public static bool Is64BitHive(string softwareHive)
        {
            var currentVersionPath = PathUtils.FullPath(softwareHive, @"Microsoft\Windows NT\CurrentVersion");
            using (var currentVersionKey = OpenSubKeyForRead(currentVersionPath))
            {
                // The hive counts as 64-bit when BuildLabEx contains "amd64" in any letter case,
                // so "AMD64" also matches; a missing value means not 64-bit.
                var buildLab = NativeRegistryValue.AsString(currentVersionKey.GetValue("BuildLabEx"));
                if (buildLab == null)
                {
                    return false;
                }
                return (buildLab.IndexOf("amd64", StringComparison.OrdinalIgnoreCase) > -1);
            }
        }

        /// Returns a string representing the product ID from the collected OS hive in the EZImage.  Note this is not OEM specific.
        public static string GetOsLicenseType()
        {
            // The branch is chosen from the version of the running OS, not from any hive, and both
            // paths are fixed registry locations.
            if (IsVistaOrLater())
            {
                var ntVersionPath = PathUtils.FullPath("software", @"Microsoft\Windows NT\CurrentVersion");
                return SafeGetStringValue(ntVersionPath, "ProductId");
            }
            return SafeGetStringValue(@"SYSTEM\Setup\Pid", "Pid");
        }

        public static string GetWindowsPeVersion(string softwareHive)
        {
            var winPePath = PathUtils.FullPath(softwareHive, @"Microsoft\Windows NT\CurrentVersion", "WinPe");
            return SafeGetStringValue(winPePath, "Version");
        }

        public static string GetWindowsPeVersion()
        {
            return GetWindowsPeVersion("software");
        }

        private static string SafeGetStringValue(string keyPath, string valueName)
        {
            try
            {
                var val = RegistryTools.GetRegistryStringValue(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, valueName);
                // Null and every exception both become an empty string, so callers cannot tell a
                // missing value from a failed read.
                return val ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static bool IsWePos()
        {
            try
            {
                // Only the existence of the WPA\WEPOS key under the "system" hive is tested; a
                // failed query is logged and treated as absent.
                var wepPosPath = PathUtils.FullPath("system", "WPA", "WEPOS");
                return RegistryTools.DoesKeyExist(Win32Defs.HKEY_LOCAL_MACHINE, wepPosPath);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed querying WePos key, assuming not in WePos mode error={0}", e.Message);
                return false;
            }
        }

        public static bool IsPosReady2009()
        {
            try
            {
                // Same test as IsWePos, but for the WPA\POSReady key.
                var posReady2009Path = PathUtils.FullPath("system", "WPA", "POSReady");
                return RegistryTools.DoesKeyExist(Win32Defs.HKEY_LOCAL_MACHINE, posReady2009Path);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed querying PosReady2009 key, assuming not in PosReady2009 mode error={0}", e.Message);
                return false;
            }
        }

        private static void GetVersionInformation(string softwareHive, out int major, out int minor)
        {
            var fullPath = PathUtils.FullPath(softwareHive, @"Microsoft\Windows NT\CurrentVersion");
            using (var currentVersionKey = OpenSubKeyForRead(fullPath))
            {
                // Hives that store CurrentMajorVersionNumber give both numbers as DWORDs;
                // otherwise the older CurrentVersion string is parsed.
                var currentMajorVersionNumberValue = currentVersionKey.GetValue("CurrentMajorVersionNumber");
                if (currentMajorVersionNumberValue == null) // Before Windows 10
                {
                    ReadWindowsVersionValue(currentVersionKey, out major, out minor);
                    return;
                }

                major = (int) NativeRegistryValue.AsDword(currentMajorVersionNumberValue);
                minor = (int) NativeRegistryValue.AsDword(currentVersionKey.GetValue("CurrentMinorVersionNumber"));
            }
        }

        private static void ReadWindowsVersionValue(INativeKey key, out int major, out int minor)
        {
            string version = NativeRegistryValue.AsString(key.GetValue("CurrentVersion"));
            // Takes the single characters at positions 0 and 2, so "6.1" gives major 6 and minor
            // 1. A string shorter than three characters, or one with a non-digit at either
            // position, throws; for "10.0" position 2 is '.', so parsing fails.
            major = Int32.Parse(version.Substring(0, 1));
            minor = Int32.Parse(version.Substring(2, 1));
        }

        private static INativeKey OpenSubKeyForRead(string path)
        {
            // Opens the path read-only, relative to HKEY_LOCAL_MACHINE; IsEmbedded treats a null
            // result as a missing key.
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.Read);
        }

        /**
         * @returns true if the OS running is Vista and above
         */
        private static bool IsVistaOrLater()
        {
            return OsVersionUtils.IsVistaOrLaterAnyBitness(T.Self.GetOsVersion());
        }

        /// Checks a OS version info for ProductType != 1. 
        /// This indicates the OS is running on a server or domain controller and not on a workstation.
        /// Returns true if OS is running on a server or domain controller.
        public static bool IsServerOs()
        {
            try
            {
                var versionInfo = T.Self.GetWin32Api().GetVersionEx();
                // Any product type other than workstation counts as a server, which includes
                // domain controllers.
                return versionInfo.wProductType != Win32Defs.ProductType.VER_NT_WORKSTATION;
            }
            catch (Win32Exception e)
            {
                // Only Win32Exception is caught here; it is logged with its error code and read as
                // not a server, while other exceptions reach the caller.
                logger.WarnFormat("IsServerOs: Failed GetOsVersionEx, returning false e={0}", e.ErrorCode);
                return false;
            }
        }
    }
}

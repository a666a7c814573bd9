/*
 * Copies DriverPackages subkeys from one driver database key to another. A subkey is copied only
 * when the destination already has the package, lacks its Configurations subkey, and the source
 * package is not an OEM one. CloneNewInboxDriverSubkeys walks the source subkeys.
 * SafeCloneSubkeyIfInbox runs the checks and the clone for each one, logging any exception so that
 * one bad package does not stop the rest.
 */
using System;
using System.Text.RegularExpressions;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims {
    public class DriverStoreInboxReflector {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DriverStoreInboxReflector));
        /// <summary>
        /// Unanchored and case-insensitive: "oem3.inf" matches and is skipped as OEM. "oem.inf"
        /// does not match, since ".+" needs at least one character between "oem" and ".inf".
        /// </summary>
        private static readonly Regex oemInfRegex =
            new Regex("oem.+\\.inf", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static void CloneNewInboxDriverSubkeys(
            string srcDriverDatabaseKey, string dstDriverDatabaseKey) {
            string srcDriverPackagesKeyPath = PathUtils.FullPath(srcDriverDatabaseKey, "DriverPackages");
            string destDriverPackagesKeyPath = PathUtils.FullPath(dstDriverDatabaseKey, "DriverPackages");

            using (INativeKey key = OpenKeyForRead(srcDriverPackagesKeyPath)) {
                // A missing source DriverPackages key means there is nothing to copy.
                if (key == null) { return; }
                foreach (string subkey in key.GetSubKeyNames()) {
                    SafeCloneSubkeyIfInbox(srcDriverPackagesKeyPath, subkey, destDriverPackagesKeyPath);
                }
            }
        }

        private static INativeKey OpenKeyForRead(string keyPath) {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.Read);
        }

        private static void SafeCloneSubkeyIfInbox(string srcDriverPackagesKeyPath, string subkey,
            string dstDriverPackagesKeyPath) {
            try {
                CloneSubkeyIfNewInbox(srcDriverPackagesKeyPath, subkey, dstDriverPackagesKeyPath);
            } catch (Exception e) {
                logger.WarnFormat("SafeCloneSubkeyIfInbox {0} {1} {2} : {3}",
                    srcDriverPackagesKeyPath, subkey, dstDriverPackagesKeyPath, e.Message);
            }
        }

        private static void CloneSubkeyIfNewInbox(string srcDriverPackagesKeyPath, string subkey,
            string dstDriverPackagesKeyPath) {
            string srcKeyPath = PathUtils.FullPath(srcDriverPackagesKeyPath, subkey);
            string dstKeyPath = PathUtils.FullPath(dstDriverPackagesKeyPath, subkey);
            string dstKeyPathConfigurations = PathUtils.FullPath(dstKeyPath, "Configurations");

            // The existence checks on the destination come before the OriginalName value is read
            // from the source.
            if (!KeyExists(dstKeyPath)) { return; }
            if (KeyExists(dstKeyPathConfigurations)) { return; }
            if (!IsInbox(srcKeyPath)) { return; }

            // Copies the whole source package subtree onto the existing destination key.
            T.Self.CloneSubtree(srcKeyPath, dstKeyPath);
        }

        private static bool KeyExists(string keyPath) {
            // The key is opened only to test that it exists and is disposed at once.
            using (INativeKey key = OpenKeyForRead(keyPath)) {
                return key != null;
            }
        }

        private static bool IsInbox(string keyPath) {
            string value = T.Self.GetRegistryStringValue(Win32Defs.HKEY_LOCAL_MACHINE,
                keyPath, RegistryValueNames.OriginalName);

            return !oemInfRegex.IsMatch(value);
        }
    }
}

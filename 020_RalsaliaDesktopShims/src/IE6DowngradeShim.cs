/*
 * During a three-way merge of the software hive, clears settings from the merged hive when the
 * patch hive carries browser version 6 on an XP hive. Three gates run in order: software hive, XP
 * merged hive, then the IE value under Version Vector in the patch. After that, LegacyDisable is
 * deleted from the merged OpenHomePage shell key unless the patch has it. Next, one CLSID key is
 * deleted from the merged hive unless the patch has that key. Last, an Active Setup component key
 * is deleted with no further check.
 */
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class IE6DowngradeShim :
        IOnBiRegistryMerge
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(IE6DowngradeShim));

        public void OnBiRegistryMerge(
            string logicalPath,
            string ignoredOriginalKeyPrefix,
            string patchKeyPrefix,
            string changesetKeyPrefix,
            string mergedKeyPrefix,
            string ignoredOldKeyPrefix,
            IManifestCatalog manifestCatalog
            )
        {
            if (!IsSoftwareHive(logicalPath))
            {
                return;
            }
            if (!IsXp(mergedKeyPrefix))
            {
                return;
            }
            if (!IsIE6Installed(patchKeyPrefix))
            {
                return;
            }

            // Each fix reads the patch hive to decide and then writes only to the merged hive.
            FixLegacyDisableValue(patchKeyPrefix, mergedKeyPrefix);
            FixIEFrameGuid(patchKeyPrefix, mergedKeyPrefix);
            CleanIE7ActiveSetup(mergedKeyPrefix);
        }

        private bool IsXp(string softwareHive)
        {
            return T.Self.IsXpHive(softwareHive);
        }

        private static void FixLegacyDisableValue(string patchKeyPrefix, string mergedKeyPrefix)
        {
            // The patch carrying LegacyDisable means the merged value is kept as it is.
            if (HasLegacyDisabledValue(patchKeyPrefix))
                return;

            ClearLegacyDisabledValue(mergedKeyPrefix);
        }

        private static void FixIEFrameGuid(string patchKeyPrefix, string mergedKeyPrefix)
        {
            if (HasIEFrameGuidValue(patchKeyPrefix))
                return;

            ClearIEFrameGuidValue(mergedKeyPrefix);
        }

        private static void CleanIE7ActiveSetup(string mergedKeyPrefix)
        {
            // Unlike the other two fixes, this deletion isn't conditioned on the patch hive;
            // passing the three gates is enough.
            string keyToClear = PathUtils.FullPath(mergedKeyPrefix, @"\Microsoft\Active Setup\Installed Components\>{60B49E34-C7CC-11D0-8953-00A0C90347FF}");
            logger.InfoFormat("Clearing IE7 ActiveSetup guid value ({0})", keyToClear);
            T.Self.NukeRegistryKey(keyToClear);
        }

        private static bool HasIEFrameGuidValue(string patchKeyPrefix)
        {
            // Only the key's presence matters; none of its values are read.
            string prefix = PathUtils.FullPath(patchKeyPrefix, @"\Classes\CLSID\{C90250F3-4D7D-4991-9B69-A5C5BC1C2AE6}");
            using (INativeKey shellKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, prefix, Win32Defs.RegSAM.Read))
            {
                return shellKey != null;
            }
        }

        private static void ClearIEFrameGuidValue(string mergedKeyPrefix)
        {
            string path = PathUtils.FullPath(mergedKeyPrefix, @"\Classes\CLSID\{C90250F3-4D7D-4991-9B69-A5C5BC1C2AE6}");
            logger.InfoFormat("Clearing IE frame guid value ({0})", path);
            T.Self.NukeRegistryKey(path);
        }

        private static bool IsSoftwareHive(string logicalPath)
        {
            // Lowercases the path and tests its end, so "...\SOFTWARE" matches while
            // "...\Software\Classes" does not.
            return logicalPath.ToLowerInvariant().EndsWith(@"\software");
        }

        private static bool IsIE6Installed(string patchKeyPrefix)
        {
            string availableVersionVectorKey = PathUtils.FullPath(patchKeyPrefix, @"\Microsoft\Internet Explorer\Version Vector");
            using (INativeKey versionVectorKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, availableVersionVectorKey, Win32Defs.RegSAM.Read))
            {
                if (versionVectorKey == null)
                {
                    logger.WarnFormat("No Internet Explorer version found in patch hive");
                    return false;
                }
                // A missing Version Vector key or IE value is logged as a warning and treated as
                // not version 6, which skips all three fixes.
                string value = NativeRegistryValue.AsString(versionVectorKey.GetValue("IE"));
                if (value == null)
                {
                    logger.WarnFormat("{0} value doesn't exist or isn't accessible", "IE");
                    return false;
                }
                // Only the leading character is tested: "6.0.2900.2180" passes and "7.0.5730.11"
                // fails.
                return value.StartsWith("6");
            }
        }

        private static bool HasLegacyDisabledValue(string patchKeyPrefix)
        {
            using (INativeKey shellKey = OpenIEShellKey(patchKeyPrefix))
            {
                if (shellKey == null)
                {
                    logger.WarnFormat("No IE shell class found in patched hive");
                    return false;
                }
                // Presence alone decides; the value's data isn't inspected.
                NativeRegistryValue legacyDisableValue = shellKey.GetValue("LegacyDisable");
                return legacyDisableValue != null;
            }
        }

        private static void ClearLegacyDisabledValue(string mergedPrefix)
        {
            logger.InfoFormat("Found IE6 in BI and no LegacyDisable in BI, clearing LegacyDisable flag");
            using (INativeKey shellKey = OpenIEShellKey(mergedPrefix))
            {
                if (shellKey == null)
                {
                    logger.WarnFormat("No IE shell class found in merged hive");
                    return;
                }
                shellKey.DeleteValue("LegacyDisable");
            }
        }

        private static INativeKey OpenIEShellKey(string prefix)
        {
            // Opened with read and write access because ClearLegacyDisabledValue deletes the value
            // through this same helper.
            return T.Self.OpenNativeKey(
                Win32Defs.HKEY_LOCAL_MACHINE,
                PathUtils.FullPath(prefix, @"\Classes\CLSID\{871C5380-42A0-1069-A2EA-08002B30309D}\shell\OpenHomePage"),
                Win32Defs.RegSAM.Write | Win32Defs.RegSAM.Read);
        }
    }
}

/*
 * Restores side-by-side assembly "winner" defaults in the merged software hive during image
 * commits. For each file subkey under SideBySide\Winners and each major-version subkey below it,
 * the default value from the original hive is compared with the one in the merged hive. The
 * original is written back when the merged default is missing. It is also written back when the
 * original is a higher four-part version that the merged key lists as an enabled version.
 * Initialize must set the two hive paths before FixWinners runs, because every lookup builds its
 * path from them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class SideBySideWinnersShim : IOnPreCommit
    {
        private const string DefaultValueName = "";
        private readonly ILogger logger = LogFactory.GetLogger(typeof(SideBySideWinnersShim));
        private string loadedMergedSoftwareHive;
        private string loadedOriginalSoftwareHive;

        public void OnPreCommit(CommitParameters commitParameters)
        {
            // Only image operations are handled, and XP software hives are skipped entirely.
            if (!commitParameters.IsImageOperation())
            {
                return;
            }

            if (T.Self.IsXpHive(commitParameters.LoadedMergedSoftwareHive))
            {
                return;
            }

            Initialize(commitParameters);
            FixWinners();
        }


        private void Initialize(CommitParameters commitParameters)
        {
            this.loadedMergedSoftwareHive = commitParameters.LoadedMergedSoftwareHive;
            this.loadedOriginalSoftwareHive = commitParameters.LoadedOrigSoftwareHive;
        }

        private void FixWinners()
        {
            using (INativeKey winners = OpenWinnersKey())
            {
                foreach (var fileName in winners.GetSubKeyNames())
                {
                    FixWinnersForFile(winners, fileName);
                }
            }
        }

        private void FixWinnersForFile(INativeKey winnersKey, string fileName)
        {
            // Keys on the walk are opened read-only; only the major-version key is reopened with
            // full access at the point where it may be written.
            using (INativeKey fileKey = winnersKey.OpenSubKey(fileName, Win32Defs.RegSAM.Read | Win32Defs.RegSAM.EnumerateSubKeys))
            {
                foreach (var majorName in fileKey.GetSubKeyNames())
                {
                    FixWinnersForMajorVersion(fileKey, fileName, majorName);
                }
            }
        }

        private string GetDefaultValue(INativeKey key)
        {
            for (int i = 0; i < key.NumValues; i++)
            {
                NativeRegistryValue value = key.GetValue(i);
                // The default value is the one with a null or empty name; a key without one yields
                // null.
                if (string.IsNullOrEmpty(value.name))
                {
                    return NativeRegistryValue.AsString(value);
                }
            }
            return null;
        }

        private string GetDefaultValue(string keyPath)
        {
            using (INativeKey key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.Read | Win32Defs.RegSAM.EnumerateSubKeys))
            {
                if (key == null)
                {
                    // A major-version key that is absent from the original hive gives no original
                    // default, so it is skipped.
                    return null;
                }

                return GetDefaultValue(key);
            }
        }

        private string GetOriginalDefaultValue(string fileName, string majorName)
        {
            var path = PathUtils.FullPath(new string[] { loadedOriginalSoftwareHive, "Microsoft\\Windows\\CurrentVersion\\SideBySide\\Winners", fileName, majorName });
            return GetDefaultValue(path);
        }

        private void FixWinnersForMajorVersion(INativeKey mergedFileKey, string fileName, string majorName)
        {
            string originalDefaultValue = GetOriginalDefaultValue(fileName, majorName);
            if (originalDefaultValue == null)
            {
                return;
            }

            using (INativeKey mergedMajorKey = mergedFileKey.OpenSubKey(majorName, Win32Defs.RegSAM.AllAccess))
            {
                // A null merged key, meaning it failed to open, is reported by ShouldFixWinner as
                // no fix needed.
                if (ShouldFixWinner(mergedMajorKey, originalDefaultValue))
                {
                    SetDefaultValue(mergedMajorKey, originalDefaultValue);
                }
            }
        }

        private bool SafeIsHigher(string val1, string val2)
        {
            try
            {
                return IsHigher(val1, val2);
            }
            catch (Exception)
            {
                // A non-numeric part makes int.Parse throw, and that case is treated as not
                // higher, which leaves the merged winner in place.
                return false;
            }
        }

        private bool IsHigher(string val1, string val2)
        {
            string[] split1 = val1.Split('.');
            string[] split2 = val2.Split('.');

            // Both versions must have exactly four dot-separated parts; anything else never counts
            // as higher.
            if (split1.Length != 4 || split2.Length != 4)
            {
                return false;
            }

            return IsHigherSplitVersion(split1, split2);
        }

        private bool IsHigherSplitVersion(string[] split1, string[] split2)
        {
            for (int i = 0; i < split1.Length; i++)
            {
                int num1 = int.Parse(split1[i]);
                int num2 = int.Parse(split2[i]);
                if (num1 > num2)
                {
                    return true;
                }
                else if (num1 < num2)
                {
                    return false;
                }
            }

            // Equal versions fall through to false, so only a strictly higher version wins.
            return false;
        }

        private bool ShouldFixWinner(INativeKey mergedMajorKey, string originalDefaultValue)
        {
            if (mergedMajorKey == null)
            {
                return false;
            }

            string mergedDefaultValue = GetDefaultValue(mergedMajorKey);
            if (mergedDefaultValue == null)
            {
                // A merged key with no default is always given the original's default.
                return true;
            }

            if (originalDefaultValue == mergedDefaultValue)
            {
                return false;
            }

            List<string> mergedEnabledVersions = GetEnabledVersions(mergedMajorKey);
            return SafeIsHigher(originalDefaultValue, mergedDefaultValue) && mergedEnabledVersions.Contains(originalDefaultValue);
        }

        private void SetDefaultValue(INativeKey key, string value)
        {
            logger.DebugFormat("SetDefaultValue key {0} value {1}", key.SafeObjectName(), value);
            key.SetValue(NativeRegistryValue.FromString(DefaultValueName, value));
        }

        private List<string> GetEnabledVersions(INativeKey key)
        {
            List<string> versions = new List<string>();
            for (int i = 0; i < key.NumValues; i++)
            {
                var value = key.GetValue(i);
                // Named values are the version entries; the unnamed default is excluded so the
                // winner itself is not counted as a version.
                if (!string.IsNullOrEmpty(value.name) && !IsDisabledValue(value))
                {
                    versions.Add(value.name);
                }
            }
            return versions;
        }

        private bool IsDisabledValue(NativeRegistryValue value)
        {
            // A version counts as enabled only when the first byte of its data is 1; any other
            // first byte marks it disabled.
            return value.data[0] != 1;
        }

        private INativeKey OpenWinnersKey()
        {
            var winnersPath = PathUtils.FullPath(loadedMergedSoftwareHive, "Microsoft\\Windows\\CurrentVersion\\SideBySide\\Winners");
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, winnersPath, Win32Defs.RegSAM.Read | Win32Defs.RegSAM.EnumerateSubKeys);
        }
    }
}

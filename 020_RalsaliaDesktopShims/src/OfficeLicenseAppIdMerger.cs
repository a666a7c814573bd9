/*
 * Finds registry keys under a hive's Classes\AppID that have GUID-shaped names and are completely
 * empty (no values and no subkeys), and treats them as Office license app-ids. Remember records
 * the current set of such keys, PurgeBad later deletes every such key not in that set, and
 * CopyOfficeAppIds clones all of them from one hive into another. The recorded set lives in the
 * instance, shared through the static theMerger, so Remember has to run on the same instance
 * before PurgeBad. If it has not, the set is empty and every matching key is deleted.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;


namespace Ralsalia.Desktop.Shims
{
    public class OfficeLicenseAppIdMerger
    {
        public static OfficeLicenseAppIdMerger theMerger = new OfficeLicenseAppIdMerger();
        private readonly ILogger logger = LogFactory.GetLogger(typeof (OfficeLicenseAppIdMerger));
        /// <summary>
        /// Compared case-insensitively, so GUIDs that differ only in letter case count as the same
        /// key.
        /// </summary>
        private HashSet<string> rememberedGuids = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        public void Remember(string hive)
        {
            // Each call replaces the snapshot, so only the most recent Remember counts.
            rememberedGuids.Clear();

            // Like, HKLM\Classes\AppID\{E2DFBEEE-D24F-442D-8DDE-73D38CADABE8}
            var appIdPath = PathUtils.FullPath(hive, @"Classes\AppID");

            using (var appIdKey = T.Self.OpenNativeKeyForClasses(Win32Defs.HKEY_LOCAL_MACHINE, appIdPath,
                                                                 Win32Defs.RegSAM.Read))
            {
                // Like, HKLM\Classes\AppID\{E2DFBEEE-D24F-442D-8DDE-73D38CADABE8}
                foreach (string appIdGuid in appIdKey.GetSubKeyNames())
                {
                    if (IsOfficeLicenseAppIdGuid(appIdKey, appIdGuid))
                    {
                        rememberedGuids.Add(appIdGuid);
                    }
                }
            }

            logger.InfoFormat("Remembering the following app-ids: {0}",
                              string.Join(", ", new List<string>(rememberedGuids).ToArray()));
        }

        public void PurgeBad(string hive)
        {
            logger.InfoFormat("Going to purge, last remembered app-ids: {0}",
                              string.Join(", ", new List<string>(rememberedGuids).ToArray()));

            // Like, HKLM\Classes\AppID\{E2DFBEEE-D24F-442D-8DDE-73D38CADABE8}
            var appIdPath = PathUtils.FullPath(hive, @"Classes\AppID");

            using (var appIdKey = T.Self.OpenNativeKeyForClasses(Win32Defs.HKEY_LOCAL_MACHINE, appIdPath,
                                                                 Win32Defs.RegSAM.Read))
            {
                // Like, HKLM\Classes\AppID\{E2DFBEEE-D24F-442D-8DDE-73D38CADABE8}
                foreach (string appIdGuid in appIdKey.GetSubKeyNames())
                {
                    // Keys that have values, have subkeys or lack a GUID-shaped name are never
                    // deleted.
                    if (!IsOfficeLicenseAppIdGuid(appIdKey, appIdGuid))
                    {
                        continue;
                    }

                    if (rememberedGuids.Contains(appIdGuid))
                    {
                        logger.InfoFormat("Leaving app-id: {0}", appIdGuid);
                    }
                    else
                    {
                        // The delete path is built from the hive-relative AppID path plus the GUID
                        // key name.
                        var guidKeySubkeyPath = PathUtils.FullPath(appIdPath, appIdGuid);
                        logger.InfoFormat("Nuking app-id: {0}", guidKeySubkeyPath);
                        T.Self.NukeRegistryKey(guidKeySubkeyPath);
                    }
                }
            }
        }

        /// <summary>
        /// A key qualifies only if its name passes LooksLikeAGuid and it has zero subkeys and zero
        /// values. For example, a GUID key with one value such as a DllSurrogate entry returns
        /// false.
        /// </summary>
        private bool IsOfficeLicenseAppIdGuid(INativeKey key, string appIdGuid)
        {
            if (!GuidUtils.LooksLikeAGuid(appIdGuid))
            {
                return false;
            }

            using (var subkey = key.OpenSubKey(appIdGuid, Win32Defs.RegSAM.Read))
            {
                return subkey.NumSubKeys == 0 && subkey.NumValues == 0;
            }
        }

        public void CopyOfficeAppIds(string sourceHive, string targetHive)
        {
            logger.InfoFormat("Going to copy from {0} to {1}", sourceHive, targetHive);

            var sourceAppIdPath = PathUtils.FullPath(sourceHive, @"Classes\AppID");

            using (var appIdKey = T.Self.OpenNativeKeyForClasses(Win32Defs.HKEY_LOCAL_MACHINE, sourceAppIdPath,
                                                                 Win32Defs.RegSAM.Read))
            {
                // Keys are selected by the same emptiness rule used in Remember and PurgeBad.
                foreach (string appIdGuid in appIdKey.GetSubKeyNames())
                {
                    if (!IsOfficeLicenseAppIdGuid(appIdKey, appIdGuid))
                    {
                        continue;
                    }

                    var source = PathUtils.FullPath(sourceAppIdPath, appIdGuid);
                    var target =
                        PathUtils.FullPath(new string[] {targetHive, @"Classes\AppID", appIdGuid});

                    logger.InfoFormat("CopyOfficeAppIds {0}-->{1}", source, target);

                    T.Self.CloneSubtree(source, target);
                }
            }
        }
    }
}

/*
 * Handles the UpperFilters and LowerFilters multi-string values under each device class key
 * (Control\Class\{guid}) of the system hive, across three registry operations: a layer delta, a
 * superimpose of a patch onto a merged hive, and a three-way merge. Each handler returns at once
 * unless the logical path ends in \system. It then walks the class subkeys and skips names that
 * don't look like GUIDs. Each filter value goes to DeltaMultiString, SuperimposeMultiString or
 * MergeMultiString. Delta and superimpose enumerate the post or patch hive, while the merge
 * enumerates the original hive. Superimpose and merge failures are caught per value and only
 * logged, so one bad class key doesn't stop the rest.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using Ralsalia.Common.SerializedObjects;
using Manifest = Ralsalia.Common.Manifest;
using Guid = Ralsalia.Desktop.Service.GuidUtils;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    public class GenericFilterShim : 
        IOnLayerRegistryDelta,
        IOnSuperimposeRegistryMerge,
        IOnBiRegistryMerge
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (GenericFilterShim));

        /// <summary>
        /// Classes are listed from the post hive, so a class key that exists only in the pre hive
        /// is never passed to DeltaMultiString.
        /// </summary>
        public void OnLayerRegistryDelta(string logicalPath, string preKeyPrefix, string postKeyPrefix)
        {
            logger.DebugFormat("OnLayerRegistryDelta (Logical Path: {0} Pre: {1} Post: {2})", 
                logicalPath, preKeyPrefix, postKeyPrefix);

            if (!IsSystemHive(logicalPath))
                return;

            // If Control\Class is absent from the post hive, classKey is null and no delta is
            // computed for either filter value.
            string postClassKey = PathUtils.FullPath(postKeyPrefix, @"\Control\Class");
            using (INativeKey classKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, postClassKey, Win32Defs.RegSAM.Read))
            {
                if (classKey == null)
                {
                    return;
                }
                foreach (string subkeyName in classKey.GetSubKeyNames())
                {
                    // The suffix is relative to the hive root, so the same string, such as
                    // \Control\Class\{guid}, addresses the class key under both the pre and post
                    // prefixes.
                    string suffix = PathUtils.FullPath(@"\Control\Class", subkeyName);
                    if (Guid.LooksLikeAGuid(subkeyName))
                    {
                        // These two calls aren't wrapped, unlike the superimpose and merge paths,
                        // so an exception here leaves the remaining classes unprocessed and
                        // reaches the caller.
                        T.Self.DeltaMultiString(preKeyPrefix, postKeyPrefix, suffix, "UpperFilters");
                        T.Self.DeltaMultiString(preKeyPrefix, postKeyPrefix, suffix, "LowerFilters");
                    }
                }
            }
        }

        public void OnSuperimposeRegistryMerge(
            string logicalPath,
            LayerSetContext layerSetContext,
            string patchKeyPrefix,
            string mergedKeyPrefix,
            IManifestCatalog manifestCatalog,
            ImageIdentifier imageIdentifier
            )
        {
            logger.DebugFormat("OnSuperImpose (Logical Path: {0})", logicalPath);
            if (!IsSystemHive(logicalPath))
                return;

            // Class names come from the patch hive, while SafeSuperimposeMultiString receives the
            // merged prefix as the current hive and the patch prefix as the new image.
            string patchClassKey = PathUtils.FullPath(patchKeyPrefix, @"\Control\Class");
            using (INativeKey classKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, patchClassKey, Win32Defs.RegSAM.Read))
            {
                if (classKey == null)
                {
                    return;
                }
                foreach (string subkeyName in classKey.GetSubKeyNames())
                {
                    string suffix = PathUtils.FullPath(@"\Control\Class", subkeyName);
                    if (Guid.LooksLikeAGuid(subkeyName))
                    {
                        SafeSuperimposeMultiString(mergedKeyPrefix, patchKeyPrefix, suffix, "UpperFilters");
                        SafeSuperimposeMultiString(mergedKeyPrefix, patchKeyPrefix, suffix, "LowerFilters");
                    }
                }
            }
        }

        private static void SafeSuperimposeMultiString(string currentPrefix, string newImagePrefix, string keyPath, string value)
        {
            try
            {
                T.Self.SuperimposeMultiString(currentPrefix, newImagePrefix, keyPath, value);
            }
            catch (Exception e)
            {
                // Logged as a warning with the full exception, then the loop moves on to the next
                // value or class.
                logger.WarnFormat("SafeSuperimposeMultiString failed to merge key {0} exception {1}", keyPath, e);
            }
        }

        public void OnBiRegistryMerge(
            string logicalPath,
            string originalKeyPrefix,
            string patchKeyPrefix,
            string changesetKeyPrefix,
            string mergedKeyPrefix,
            string oldKeyPrefix,
            IManifestCatalog manifestCatalog)
        {
            logger.DebugFormat("OnBiRegistryMerge (Logical Path: {0})", logicalPath);
            if (!IsSystemHive(logicalPath))
                return;

            // Only classes present in the original hive are merged; a class that appears only in
            // the patch or changeset is not visited by this loop.
            string[] originalGuids = GetClassGuids(originalKeyPrefix);
            foreach (string guidCandidate in originalGuids)
            {
                if (Guid.LooksLikeAGuid(guidCandidate))
                {
                    string suffix = PathUtils.FullPath(@"\Control\Class", guidCandidate);
                    SafeMergeMultiString(
                        originalKeyPrefix, 
                        patchKeyPrefix, 
                        changesetKeyPrefix,
                        mergedKeyPrefix, oldKeyPrefix, suffix, 
                        "UpperFilters");
                    SafeMergeMultiString(
                        originalKeyPrefix, 
                        patchKeyPrefix, 
                        changesetKeyPrefix,
                        mergedKeyPrefix, 
                        oldKeyPrefix, 
                        suffix, 
                        "LowerFilters");
                }
            }
        }

        private static void SafeMergeMultiString(
            string originalKeyPrefix,
            string patchKeyPrefix,
            string changesetKeyPrefix,
            string mergedKeyPrefix,
            string oldKeyPrefix,
            string suffix,
            string valueName)
        {
            try
            {
                T.Self.MergeMultiString(
                    originalKeyPrefix,
                    patchKeyPrefix,
                    changesetKeyPrefix,
                    mergedKeyPrefix,
                    oldKeyPrefix,
                    suffix,
                    valueName);
            }
            catch (Exception e)
            {
                // Logged only at trace level and with e.Message rather than the full exception;
                // the loop then continues with the next value.
                logger.TraceFormat("Failed to merge original {0} patch {1} changeset {2} merged {3} old {4} value {5} suffix {6} message {7}",
                    originalKeyPrefix,
                    patchKeyPrefix,
                    changesetKeyPrefix,
                    mergedKeyPrefix,
                    oldKeyPrefix,
                    valueName,
                    suffix,
                    e.Message);
            }
        }

        private static bool IsSystemHive(string path)
        {
            // Ordinal, case-insensitive suffix test: "...\SYSTEM" matches, while "...\system32"
            // and "...\system\" do not.
            return path.EndsWith("\\system", StringComparison.OrdinalIgnoreCase);
        }

        private static string[] GetClassGuids(string originalKeyPrefix)
        {
            // Opens the original hive's Control\Class key for reading and returns its subkey
            // names, which may include non-GUID names that the caller filters out.
            using (INativeKey classKey = T.Self.OpenNativeKey(
                Win32Defs.HKEY_LOCAL_MACHINE,
                PathUtils.FullPath(originalKeyPrefix, @"\Control\Class"),
                Win32Defs.RegSAM.Read))
            {
                return classKey.GetSubKeyNames();
            }
        }
    }
}

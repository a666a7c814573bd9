/*
 * Copies scheduled-task registry entries from a patch layer into the merged registry during a
 * superimposed merge. The merge callback acts only on logical paths containing "software". It
 * stores the patch and merged key prefixes in fields, then handles the TaskCache key both directly
 * and under Wow6432Node. For each TaskCache it lists the task GUIDs under Tasks whose Path value
 * avoids the blacklisted prefixes. It then clones that task's entries from the Tasks, Tree, Boot,
 * Logon and Plain subkeys to the same relative places under the merged prefix. InitPaths must run
 * before HandleTaskCacheKey because the instance methods read the prefix fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Desktop.Service;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;


namespace Ralsalia.Desktop.Shims
{
    public class ScheduledTasksMergeShim: IOnSuperimposeRegistryMerge
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ScheduledTasksMergeShim));

        /// <summary>
        /// This path is relative to the software hive root, and the patch or merged prefix,
        /// optionally with the Wow6432Node subtree, is put in front of it.
        /// </summary>
        private const string RELATIVE_TASK_CACHE = @"\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache";
        private const string WOW64_SUBTREE = @"\Wow6432Node";

        /// <summary>
        /// Set by InitPaths on each merge call and read by GetTasksToMerge and
        /// HandleCloneTaskStructure, while the static cloning helpers receive full paths as
        /// arguments instead.
        /// </summary>
        private string patchKeyPrefix;
        private string mergedKeyPrefix;

        /// <summary>
        /// These are matched case-insensitively as prefixes of a task's Path value. A task at
        /// \Microsoft\Windows\Defrag is skipped, while one at \Backup\Nightly is merged.
        /// </summary>
        private static readonly string[] BlackListPrefixes = new []
                                                                 {
                                                                     @"\Microsoft\Windows",
                                                                     @"\Microsoft\WPD",
                                                                     @"\Microsoft\Windows Defender"
                                                                 };

        public void OnSuperimposeRegistryMerge(string logicalPath, LayerSetContext layerSetContext, string patchKeyPrefix, string mergedKeyPrefix, IManifestCatalog manifestCatalog, ImageIdentifier imageIdentifier)
        {
            logger.DebugFormat("Started running on logical path: {0}", logicalPath);
            // The substring test ignores case, so "SOFTWARE" or "Software" anywhere in the logical
            // path passes. All other paths return before the prefix fields are touched.
            if (false == StringUtils.ContainsIgnoreCase(logicalPath, "software"))
            {
                return;
            }

            InitPaths(patchKeyPrefix, mergedKeyPrefix);
            var taskCacheKeyPath = RELATIVE_TASK_CACHE;
            HandleTaskCacheKey(taskCacheKeyPath);
            // Puts \Wow6432Node in front of the relative TaskCache path, giving
            // \Wow6432Node\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache under the same
            // prefixes.
            var taskCacheKeyPathUnderSoftware = PathUtils.FullPath(WOW64_SUBTREE, RELATIVE_TASK_CACHE);
            HandleTaskCacheKey(taskCacheKeyPathUnderSoftware);
        }

        private void InitPaths(string patchKeyPrefix, string mergedKeyPrefix)
        {
            this.patchKeyPrefix = patchKeyPrefix;
            this.mergedKeyPrefix = mergedKeyPrefix;
        }

        /// <summary>
        /// Collects the GUID list first, which closes the patch keys, and then clones each task. An
        /// empty list leaves the merged registry unchanged.
        /// </summary>
        private void HandleTaskCacheKey(string taskCacheKeyPath)
        {
            var taskSubKeys = GetTasksToMerge(taskCacheKeyPath);
            logger.TraceFormat("Found {0} tasks to merge in {1}", taskSubKeys.Count(), taskCacheKeyPath);

            foreach (var taskGuid in taskSubKeys)
            {
                HandleCloneTaskStructure(taskCacheKeyPath, taskGuid);
            }
        }

        /// <summary>
        /// Returns an empty list, not null, when the patch layer lacks TaskCache or its Tasks
        /// subkey, so the caller can iterate without checks. AddRange enumerates the Where filter
        /// while patchTasksKey is still open, which ShouldMergeThisTask depends on.
        /// </summary>
        private IEnumerable<string> GetTasksToMerge(string taskCacheKeyPath)
        {
            var result = new List<string>();
            var fullKeyPath = PathUtils.FullPath(patchKeyPrefix, taskCacheKeyPath);
            using (var taskCacheKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, fullKeyPath, Win32Defs.RegSAM.Read))
            {
                if (null == taskCacheKey)
                {
                    logger.TraceFormat("No TaskCache subkey found in {0}", taskCacheKeyPath);
                    return result;
                }

                using (var patchTasksKey = taskCacheKey.OpenSubKey("Tasks", Win32Defs.RegSAM.Read))
                {
                    if (null == patchTasksKey)
                    {
                        logger.TraceFormat("No tasks subkey found in {0}", taskCacheKeyPath);
                        return result;
                    }

                    var taskSubKeys = patchTasksKey.GetSubKeyNames();
                    result.AddRange(taskSubKeys.Where(taskGuid => ShouldMergeThisTask(patchTasksKey, taskGuid)));
                }
            }

            return result;
        }

        /// <summary>
        /// Source and destination share the same TaskCache-relative suffix and differ only in
        /// prefix. Tasks is cloned directly because the GUID came from it, Tree is searched by the
        /// GUID, and Boot, Logon and Plain are cloned only if they list the GUID.
        /// </summary>
        private void HandleCloneTaskStructure(string taskCacheKeyPath, string taskGuid)
        {
            string patchTaskCache = PathUtils.FullPath(patchKeyPrefix, taskCacheKeyPath);
            string mergedTaskCache = PathUtils.FullPath(mergedKeyPrefix, taskCacheKeyPath);

            CloneTaskFromTasksSubkey(taskGuid, patchTaskCache, mergedTaskCache);
            CloneTaskFromTreeSubkey(taskGuid, patchTaskCache, mergedTaskCache);
            CloneTaskFromBootSubkey(taskGuid, patchTaskCache, mergedTaskCache);
            CloneTaskFromLogonSubkey(taskGuid, patchTaskCache, mergedTaskCache);
            CloneTaskFromPlainSubkey(taskGuid, patchTaskCache, mergedTaskCache);
        }

        private static void CloneTaskFromTasksSubkey(string taskGuid, string patchTaskCache, string mergedTaskCache)
        {
            CloneSubTreeToMerged(patchTaskCache, mergedTaskCache, @"Tasks", taskGuid);
        }

        /// <summary>
        /// Finds matching keys anywhere under Tree with CollectSubKeyNamesRecursively and a
        /// predicate built for the GUID. Each hit's full path is cut back to a path relative to
        /// Tree before the subtree is cloned.
        /// </summary>
        private static void CloneTaskFromTreeSubkey(string taskGuid, string patchTaskCache, string mergedTaskCache)
        {
            var treeSubKey = PathUtils.FullPath(patchTaskCache, @"Tree");
            var tasksInTree = GetTaskInTree(treeSubKey, taskGuid);
            foreach (var task in tasksInTree)
            {
                string relativeTaskInTree = ConvertToRelativePath(treeSubKey, task);
                CloneSubTreeToMerged(patchTaskCache, mergedTaskCache, "Tree", relativeTaskInTree);
            }
        }

        /// <summary>
        /// Strips parentPrefix by length without checking it, so the full path must start with that
        /// prefix. For P\Tree and P\Tree\Folder\Job the result is \Folder\Job, keeping the leading
        /// separator. A full path shorter than the prefix makes Substring throw.
        /// </summary>
        private static string ConvertToRelativePath(string parentPrefix, string taskFullPath)
        {
            var startIndex = parentPrefix.Length;
            return taskFullPath.Substring(startIndex);
        }

        private static void CloneTaskFromPlainSubkey(string taskGuid, string patchTaskCache, string mergedTaskCache)
        {
            CloneTaskTriggerTime(patchTaskCache, mergedTaskCache, "Plain", taskGuid);
        }

        private static void CloneTaskFromLogonSubkey(string taskGuid, string patchTaskCache, string mergedTaskCache)
        {
            CloneTaskTriggerTime(patchTaskCache, mergedTaskCache, "Logon", taskGuid);
        }

        private static void CloneTaskFromBootSubkey(string taskGuid, string patchTaskCache, string mergedTaskCache)
        {
            CloneTaskTriggerTime(patchTaskCache, mergedTaskCache, "Boot", taskGuid);
        }

        /// <summary>
        /// Tests GUID membership in the Boot, Logon or Plain subkey ignoring case. A missing
        /// trigger subkey or an absent GUID clones nothing.
        /// </summary>
        private static void CloneTaskTriggerTime(string patchTaskCache, string mergedTaskCache, string when, string taskGuid)
        {
            var tasksPerTriggerTimePath = PathUtils.FullPath(patchTaskCache, when);
            using (var taskTimeKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, tasksPerTriggerTimePath, Win32Defs.RegSAM.Read))
            {
                if (null == taskTimeKey)
                {
                    return;
                }

                var taskSubKeyNames = taskTimeKey.GetSubKeyNames();
                if (taskSubKeyNames.Contains(taskGuid, StringComparer.OrdinalIgnoreCase))
                {
                    CloneSubTreeToMerged(patchTaskCache, mergedTaskCache, when, taskGuid);
                }
            }
        }

        /// <summary>
        /// Builds source and destination as prefix\subKeyInCache\taskPath, for example Tasks plus a
        /// GUID, and passes both to CloneSubtree.
        /// </summary>
        private static void CloneSubTreeToMerged(string patchTaskCache, string mergedTaskCache, string subKeyInCache, string taskPath)
        {
            var taskFilePath = PathUtils.FullPath(patchTaskCache, subKeyInCache, taskPath);
            T.Self.CloneSubtree(taskFilePath, PathUtils.FullPath(mergedTaskCache, subKeyInCache, taskPath));
        }

        private static IList<string> GetTaskInTree(string treeSubKey, string taskGuid)
        {
            return T.Self.CollectSubKeyNamesRecursively(treeSubKey, T.Self.TaskIdPredicateBuilder(taskGuid));
        }

        /// <summary>
        /// Excludes a task whose subkey cannot be opened, one that has no Path value, and one whose
        /// Path starts with a blacklisted prefix.
        /// </summary>
        private bool ShouldMergeThisTask(INativeKey patchTasksKey, string taskSubKey)
        {
            using (var taskKey = patchTasksKey.OpenSubKey(taskSubKey, Win32Defs.RegSAM.Read))
            {
                if (null == taskKey)
                {
                    return false;
                }

                var pathValue = taskKey.GetValue("Path");
                if (null == pathValue)
                {
                    return false;
                }

                return false == IsBlackListPath(pathValue);
            }
        }

        /// <summary>
        /// Returns at the first matching prefix, using an ordinal comparison that ignores case.
        /// </summary>
        private static bool IsBlackListPath(NativeRegistryValue pathValue)
        {
            var path = NativeRegistryValue.AsString(pathValue);
            foreach (var s in BlackListPrefixes)
            {
                if (path.StartsWith(s, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a closure over taskGuid. Given a key path under HKEY_LOCAL_MACHINE, it reports
        /// whether that key's Id value equals the GUID, ignoring case.
        /// </summary>
        public static Func<string, bool> PredicateBuilder(string taskGuid)
        {
            return path => TaskGuidMatchPredicate(path, taskGuid);
        }

        /// <summary>
        /// Returns false rather than throwing for a missing key or a key without an Id value.
        /// </summary>
        private static bool TaskGuidMatchPredicate(string keyPath, string taskGuid)
        {
            using (var registryKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.Read))
            {
                if (null == registryKey)
                {
                    return false;
                }

                var value = registryKey.GetValue("Id");
                if (null == value)
                {
                    return false;
                }
                return NativeRegistryValue.AsString(value).Equals(taskGuid, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}

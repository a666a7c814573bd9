/*
 * Merges a registry key from a patch layer into a target key, following the rules of a hive sieve.
 * The string overload opens both keys under HKLM by a shared suffix and passes them to
 * T.Self.MergeRegistry. The INativeKey overload builds one instance for a single key. That
 * instance copies the security, deletes enforced values, copies each allowed value, and then, for
 * each allowed subkey, opens the patch subkey, creates a matching target subkey, and hands the
 * pair back to T.Self.MergeRegistry. Quit events are checked before each value and each subkey, so
 * a pending quit stops the merge partway through.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    public class RegistryMerger
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RegistryMerger));

        /// <summary>
        /// Open and close a key in patch and target, and merge them
        /// </summary>
        /// <param name="patch">The patch which will override the target</param>
        /// <param name="target">The target which is overridden</param>
        /// <param name="hiveSieve">Controls which subkeys should be merged</param>
        public static void Merge(INativeKey patch, INativeKey target, IHiveSieve hiveSieve, string fullPath)
        {
            // A new instance is made for every key, so per-key state such as the snapshot of
            // existing subkey names never leaks between keys.
            new RegistryMerger(patch, target, hiveSieve, fullPath).Go();
        }

        #region from exported.{key}

        /// <summary>
        /// Both keys are formed by joining the same suffix to the patch root and to the target
        /// root. The patch key is opened read-only, and the target key is opened through
        /// CreateNativeKey with full access.
        /// </summary>
        public static void Merge(string patch, string target, string suffix, IHiveSieve sieve)
        {
            var patchKey = PathUtils.FullPath(patch, suffix);
            var targetKey = PathUtils.FullPath(target, suffix);
            using (var patchNativeKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, patchKey,
                                                             Win32Defs.RegSAM.Read))
            {
                // When the patch key cannot be opened, the target is never opened or created.
                if (patchNativeKey == null)
                {
                    logger.DebugFormat("Couldn't open source key ({0}), not merging.", patchKey);
                    return;
                }

                using (INativeKey targetNativeKey = T.Self.CreateNativeKey(Win32Defs.HKEY_LOCAL_MACHINE,
                                                                           targetKey,
                                                                           Win32Defs.RegSAM.AllAccess))
                    T.Self.MergeRegistry(patchNativeKey, targetNativeKey, sieve, suffix);
            }
        }

        #endregion from exported.{key}

        private INativeKey patch;
        private INativeKey target;
        private IHiveSieve hiveSieve;
        private string fullPath;
        /// <summary>
        /// Names of the target's subkeys, taken once after the values are merged and before any
        /// subkey is merged. Because the snapshot comes first, subkeys created during this loop do
        /// not count as already present.
        /// </summary>
        private HashSet<string> existingSubKeys;

        private RegistryMerger(INativeKey patch, INativeKey target, IHiveSieve hiveSieve, string fullPath)
        {
            this.patch = patch;
            this.target = target;
            this.hiveSieve = hiveSieve;
            this.fullPath = fullPath;
        }

        private void Go()
        {
            // A key the sieve rejects is skipped whole: no security, values or subkeys are merged.
            if (hiveSieve.ShouldNotBringKeyFromLayer(fullPath))
            {
                logger.TraceFormat("Ignoring key [{0}]", fullPath);
                return;
            }

            T.Self.GetThrottler().ThrottleIo();
            // Security is copied only when the patch key is a real key and not a symbolic link.
            if (!patch.IsSymbolicLink())
            {
                SafeCopySecurityBuffer();
            }
            // This runs before the value loop, so an enforced value the patch has is written
            // fresh, and one the patch lacks ends up gone from the target.
            DeleteEnforcedValues();

            // Iterate over patch's own values
            for (var i = 0; i < patch.NumValues; ++i)
                MergeValue(i);

            // Cache data for ignore case verification
            existingSubKeys = ToIgnoreCaseHashSet(target.GetSubKeyNames());
            // Iterate over patch's own subkeys
            for (var i = 0; i < patch.NumSubKeys; ++i)
                SafeMergeSubKey(patch.GetSubKeyName(i));
        }

        private void DeleteEnforcedValues()
        {
            // We have to do delete the enforced reg keys
            // because we can't know whether the read
            // value is registry dword or a text value. 
            foreach (string valueName in hiveSieve.ValuesToEnforce(fullPath))
                target.DeleteValue(valueName);
        }

        /// <summary>
        /// Only a SecurityWrapperException is logged and swallowed, so the values still merge; any
        /// other exception propagates to the caller.
        /// </summary>
        private void SafeCopySecurityBuffer()
        {
            try
            {
                target.CopySecurity(patch);
            }
            catch (SecurityWrapperException e)
            {
                logger.WarnFormat("SafeCopySecurityBuffer: failed to CopySecurityBuffer for {0}, error {1}", fullPath,
                                  e);
            }
        }

        /// <summary>
        /// The quit check comes before reading the value, so a pending quit stops the merge before
        /// anything more is written.
        /// </summary>
        private void MergeValue(int i)
        {
            CheckQuitEvents();
            NativeRegistryValue patchValue = patch.GetValue(i);
            if (ShouldSkipValue(fullPath, patchValue.name))
                return;
            target.SetValue(patchValue);
        }

        /// <summary>
        /// A value is skipped when the sieve blocks it outright, or when the sieve keeps the
        /// target's own copy and the target already holds a value by that name. In every other case
        /// the patch value overwrites the target.
        /// </summary>
        private bool ShouldSkipValue(string fullPath, string valueName)
        {
            if (hiveSieve.ShouldNotBringValueFromLayer(fullPath, valueName))
            {
                logger.TraceFormat("Ignoring value [key:{0}, value:{1}]", fullPath, valueName);
                return true;
            }
            if (hiveSieve.ShouldNotOverrideValueByLayer(fullPath, valueName))
            {
                // peak at the value already in the target
                var maybeTargetOwnValue = target.GetValue(valueName);
                if (maybeTargetOwnValue != null)
                {
                    logger.TraceFormat("Ignoring value (M Wins) [key:{0}, value:{1}]", fullPath, valueName);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A Win32Exception while merging one subkey is logged and recorded at Information level,
        /// and the loop goes on with the next subkey. Other exceptions, including those from the
        /// quit checks, propagate.
        /// </summary>
        private void SafeMergeSubKey(string subKeyName)
        {
            CheckQuitEvents();
            string subKeyFullPath = PathUtils.FullPath(fullPath, subKeyName);
            if (ShouldSkipSubKey(subKeyName))
                return;

            try
            {
                UnsafeMergeSubKey(subKeyName, subKeyFullPath);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                var message = string.Format(
                    "Failed to merge subkey '{0}' of key '{1}', message: {2}, stack: {3}", subKeyName, patch,
                    e.Message,
                    new System.Diagnostics.StackTrace(e));
                logger.Warn(message);
                T.Self.GetEventLogger().Log(System.Diagnostics.EventLogEntryType.Information,
                                            EventCodes.MajorCode.DESKTOP_SERVICE_GENERAL_ERROR,
                                            EventCodes.MinorCode.NONE, message);
            }
        }

        /// <summary>
        /// Both the general quit event and the registry-specific one are checked, so either can
        /// stop the merge.
        /// </summary>
        private void CheckQuitEvents()
        {
            T.Self.GetQuitEvent().CheckQuitEvent();
            T.Self.GetRegistryQuitEvent().CheckQuitEvent();
        }

        private bool ShouldSkipSubKey(string subKeyName)
        {
            var subKeyFullPath = PathUtils.FullPath(fullPath, subKeyName);
            if (hiveSieve.ShouldNotBringKeyFromLayer(subKeyFullPath))
            {
                logger.TraceFormat("Ignoring key [{0}]", subKeyFullPath);
                return true;
            }

            // should maintain
            if (hiveSieve.ShouldNotOverrideKeyByLayer(subKeyFullPath))
            {
                // Uses the case-insensitive snapshot, so a target subkey named "Foo" protects a
                // patch subkey named "FOO".
                if (existingSubKeys.Contains(subKeyName))
                {
                    logger.TraceFormat("Ignoring key (M Wins) [{0}]", subKeyFullPath);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The patch subkey is opened for reading only. Whether the target subkey is a normal key
        /// or a link follows the patch subkey's link state.
        /// </summary>
        private void UnsafeMergeSubKey(string subKeyName, string subKeyFullPath)
        {
            using (INativeKey patchSubKey = patch.CreateSubKey(subKeyName, Win32Defs.RegSAM.Read))
            {
                using (INativeKey targetSubKey = CreateTargetSubKey(subKeyName, patchSubKey.IsSymbolicLink()))
                    T.Self.MergeRegistry(patchSubKey, targetSubKey, hiveSieve, subKeyFullPath);
            }
        }

        private INativeKey CreateTargetSubKey(string subKeyName, bool isSymbolicLink)
        {
            if (!isSymbolicLink)
                return CreateNormalKey(subKeyName);

            return CreateLinkKey(subKeyName);
        }

        /// <summary>
        /// If the existing target subkey is a symbolic link but the patch subkey is a normal key,
        /// the opened handle is released, the link is removed, and a normal key is created in its
        /// place.
        /// </summary>
        private INativeKey CreateNormalKey(string subKeyName)
        {
            var targetSubKey = target.CreateSubKey(subKeyName, Win32Defs.RegSAM.AllAccess);
            if (!targetSubKey.IsSymbolicLink())
                return targetSubKey;

            targetSubKey.Dispose();
            T.Self.NukeRegistryKey(target, subKeyName);
            return target.CreateSubKey(subKeyName, Win32Defs.RegSAM.AllAccess);
        }

        /// <summary>
        /// The existing target subkey is removed first whatever its kind, and then a link is
        /// created under the same name.
        /// </summary>
        private INativeKey CreateLinkKey(string subKeyName)
        {
            T.Self.NukeRegistryKey(target, subKeyName);
            return target.CreateRegistryLink(subKeyName);
        }

        /// <summary>
        /// Duplicate names that differ only in case collapse into one entry.
        /// </summary>
        private HashSet<String> ToIgnoreCaseHashSet(string[] strings)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var str in strings)
                result.Add(str);
            return result;
        }
    }
}

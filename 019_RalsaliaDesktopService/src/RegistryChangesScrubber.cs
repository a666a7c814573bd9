/*
 * Copies selected registry keys and values from the live machine into registry hive files in the
 * scratchpad directory. The shutdown rules from the container policy name these keys and values.
 * Go reads the rules into a field, then handles the software hive and then the system hive. For
 * each, CloneHive loads the hive file under a temporary name and runs the key pass, then the value
 * pass. Each pass joins a listed path to a source prefix and a destination prefix. Any exception
 * ends the run and is logged as a warning, not thrown to the caller.
 */
using System;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using PathUtils = Ralsalia.Common.PathUtils;

using T = Ralsalia.Desktop.T;

namespace Ralsalia.Desktop.Service
{
    public class RegistryChangesScrubber
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(RegistryChangesScrubber));

        /// <summary>
        /// Set at the start of InjectRegistryChanges and read by both hive passes, so it must be
        /// assigned before either clone runs.
        /// </summary>
        private ShutdownRules shutdownRules;

        /// <summary>
        /// A fresh instance per call means shutdownRules never carries over from an earlier run.
        /// </summary>
        public static void Scrub()
        {
            new RegistryChangesScrubber().Go();
        }

        private void Go()
        {
            // One try covers both hives, so an exception in the software pass also skips the
            // system hive.
            try
            {
                InjectRegistryChanges();
            }
            catch (Exception ex)
            {
                logger.WarnFormat("SafeInjectRegistryChanges: Failed injecting registry changes: {0}", ex);
            }
        }

        private void InjectRegistryChanges()
        {
            shutdownRules = T.Self.GetContainer().Policy.ShutdownRules;
            CloneSoftwareHive();
            CloneSystemHive();
        }

        private void CloneHive(ShutdownHive shutdownHive, bool isSystem)
        {
            string hiveFileName = GetHiveFileName(isSystem);
            string futureHiveName = GetTempHiveName(isSystem);
            string name = PathUtils.FullPath(T.Self.GetPathLore().GetPath(SpecialPath.ScratchpadPath), hiveFileName);

            // A null hive, or one whose key and value lists are both null or empty, returns before
            // CreateLoadedHive is called, so no hive file is loaded.
            if (IsPolicyEmpty(shutdownHive))
            {
                return;
            }

            logger.DebugFormat("CloneHive: Loading hive FutureHiveName={0} Path={1}", futureHiveName, name);

            // The object from CreateLoadedHive is disposed once both passes finish, and also when
            // one of them throws.
            using (T.Self.CreateLoadedHive(futureHiveName, name))
            {
                // Example: for the software hive, a listed path K is read from
                // FullPath("SOFTWARE", K) and written to FullPath of the temporary hive name and
                // K. For the system hive the source sits under SYSTEM\CurrentControlSet, and the
                // destination sits under whatever GetDefaultControlSet returns for the temporary
                // hive name.
                string sourcePrefix = GetSourcePrefix(isSystem);
                string destPrefix = GetDestPrefix(isSystem);

                InjectKeysForHive(shutdownHive, sourcePrefix, destPrefix);
                InjectValuesForHive(shutdownHive, sourcePrefix, destPrefix);
            }
        }

        private string GetDestPrefix(bool isSystem)
        {
            return isSystem ? T.Self.CreateBeeKeeper().GetDefaultControlSet("MirageShutdownSystem") : "MirageShutdownSoftware";
        }

        private string GetHiveFileName(bool isSystem)
        {
            return isSystem ? "system" : "software";
        }

        private string GetSourcePrefix(bool isSystem)
        {
            return isSystem ? @"SYSTEM\CurrentControlSet" : "SOFTWARE";
        }

        private string GetTempHiveName(bool isSystem)
        {
            return isSystem ? "MirageShutdownSystem" : "MirageShutdownSoftware";
        }

        private void InjectKeysForHive(ShutdownHive shutdownHive, string sourcePrefix, string destPrefix)
        {
            // A null list means no keys to copy; an empty array just makes the loop below run zero
            // times.
            if (shutdownHive.InjectedKeys == null)
            {
                return;
            }

            foreach (var keyPath in shutdownHive.InjectedKeys)
            {
                var name = PathUtils.FullPath(sourcePrefix, keyPath);
                var destKeyPath = PathUtils.FullPath(destPrefix, keyPath);

                logger.TraceFormat("InjectKeysForHive injecting for source: {0}, target: {1}", name, destKeyPath);

                // A key missing under HKEY_LOCAL_MACHINE is skipped without a warning; only the
                // trace line above records it.
                if (KeyExists(name))
                    T.Self.CloneSubtree(name, destKeyPath);
            }
        }

        private bool KeyExists(string sourceKeyPath)
        {
            // A null key from OpenNativeKey counts as missing; any key that did open is disposed
            // by the using.
            using (var nativeKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, sourceKeyPath, Win32Defs.RegSAM.Read))
            {
                return (nativeKey != null);
            }
        }

        private void InjectValuesForHive(ShutdownHive shutdownHive, string sourcePrefix, string destPrefix)
        {
            if (shutdownHive.InjectedValues == null)
            {
                return;
            }

            foreach (var value in shutdownHive.InjectedValues)
            {
                var name = PathUtils.FullPath(sourcePrefix, value.KeyPath);
                var destKeyPath = PathUtils.FullPath(destPrefix, value.KeyPath);

                logger.TraceFormat("InjectValuesForSystemHive injecting value {0} for source: {1}, target: {2}", value.ValueName, name, destKeyPath);
                // Values get no existence check; each listed value name is handed to CloneValue
                // with paths built the same way as for keys.
                T.Self.CloneValue(name, destKeyPath, value.ValueName);
            }
        }

        private void CloneSystemHive()
        {
            CloneHive(shutdownRules.SystemHive, true);
        }

        private void CloneSoftwareHive()
        {
            CloneHive(shutdownRules.SoftwareHive, false);
        }

        private bool IsPolicyEmpty(ShutdownHive hive)
        {
            // Example: if InjectedKeys is empty and InjectedValues has one entry, the hive is not
            // empty, so it is loaded and only the value pass copies anything.
            return hive == null || (IsPolicyKeysEmpty(hive) && IsPolicyValuesEmpty(hive));
        }

        private static bool IsPolicyValuesEmpty(ShutdownHive hive)
        {
            return hive.InjectedValues == null || hive.InjectedValues.Length == 0;
        }

        private static bool IsPolicyKeysEmpty(ShutdownHive hive)
        {
            return hive.InjectedKeys == null || hive.InjectedKeys.Length == 0;
        }
    }
}

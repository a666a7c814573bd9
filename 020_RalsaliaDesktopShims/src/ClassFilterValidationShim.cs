/*
 * Validates the service behind each class-wide upper and lower filter before a commit, and removes
 * failing filters only when configuration allows it. A first pass over the original SYSTEM hive
 * with the old machine manifest puts every filter that already fails validation into a blacklist.
 * A second pass over the merged hive with the new manifest skips blacklisted filters, reports
 * failures of other filters, and strips whitelisted filters that fail. Both passes share
 * loadedSystemHive and machineManifest, which each pass sets before iterating, so CheckOldSystem
 * must run before ValidatePendingSystem.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;
using Ralsalia.Desktop.Service;
using Ralsalia.Common.Resources;

namespace Ralsalia.Desktop.Shims
{
    public class ClassFilterValidationShim : IOnPreCommit
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ClassFilterValidationShim));
        private string loadedSystemHive;
        private IStreamingManifest machineManifest;

        /// <summary>
        /// Set by Initialize from the classFilterWhiteList setting; it must be set before
        /// ValidatePendingSystem runs, because ValidateFilter reads it.
        /// </summary>
        private HashSet<string> whiteList;
        /// <summary>
        /// Holds filters that failed on the original system; nothing in this class clears it
        /// between OnPreCommit calls on the same instance.
        /// </summary>
        private HashSet<string> blackList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private IPreCommitReport report;

        public void Initialize()
        {
            string whiteListStr = T.Self.GetConfiguration().GetConfigString("classFilterWhiteList");
            whiteList = new HashSet<string>(whiteListStr.Split(';'), StringComparer.OrdinalIgnoreCase);
        }

        public void OnPreCommit(CommitParameters commitParameters)
        {
            logger.DebugFormat("OnPreCommit {0}", commitParameters.Operation);
            if (commitParameters.Operation == CommitOperation.RestoreUserData || commitParameters.Operation == CommitOperation.SetDriverLibrary)
            {
                return;
            }

            // The whitelist is read again on every qualifying commit.
            Initialize();
            CheckOldSystem(commitParameters.LoadedOrigSystemHive, commitParameters.ManifestCatalog);
            ValidatePendingSystem(commitParameters.LoadedMergedSystemHive, commitParameters.ManifestCatalog.NewLocalManifest, commitParameters.Report);
        }

        private void CheckOldSystem(string origKeyPrefix, IManifestCatalog catalog)
        {
            loadedSystemHive = origKeyPrefix;
            machineManifest = catalog.OldMachineManifest;
            IterateClassFilters(BuildFilterBlacklist);
        }

        public void ValidatePendingSystem(string loadedMergedSystemHive, IStreamingManifest newMachineManifest, IPreCommitReport report)
        {
            logger.DebugFormat("Validating pending system {0} {1}", loadedMergedSystemHive, newMachineManifest);

            loadedSystemHive = loadedMergedSystemHive;
            machineManifest = newMachineManifest;
            this.report = report;

            IterateClassFilters(ValidateFilters);
        }

        /// <summary>
        /// Calls action once for UpperFilters and then once for LowerFilters of each Control\Class
        /// subkey whose name looks like a GUID; other subkeys are skipped.
        /// </summary>
        private void IterateClassFilters(Action<string, string, string> action)
        {
            string[] classGuids = GetClassGuids(loadedSystemHive);
            foreach (string classGuid in classGuids)
            {
                if (!GuidUtils.LooksLikeAGuid(classGuid))
                {
                    continue;
                }

                string rawKeyName = PathUtils.FullPath(loadedSystemHive, @"\Control\Class");
                string classKeyName = PathUtils.FullPath(rawKeyName, classGuid);
                action(classGuid, classKeyName, "UpperFilters");
                action(classGuid, classKeyName, "LowerFilters");
            }
        }

        /// <summary>
        /// Worked example: a value of [a, "", b, a], where a is whitelisted and fails, gives
        /// filters [a, b, a] and filtersToRemove [a, a]; after the two Remove calls, [b] is
        /// written. The value is rewritten only when something is removed, and the rewrite also
        /// drops the empty entries.
        /// </summary>
        private void ValidateFilters(string className, string classKeyName, string valueName)
        {
            string[] filters = GetNonEmptyValues(classKeyName, valueName);
            if (filters == null)
            {
                return;
            }

            var filtersToRemove = new List<string>();
            
            foreach (var filter in filters)
            {
                ValidateFilter(className, filter, filtersToRemove);
            }

            if (filtersToRemove.Count == 0)
            {
                return;
            }

            var remainingFilters = new List<string>(filters);
            foreach (var filterToRemove in filtersToRemove)
            {
                remainingFilters.Remove(filterToRemove);
            }

            SetValue(classKeyName, valueName, remainingFilters.ToArray());
        }

        /// <summary>
        /// A whitelisted filter is validated into a throwaway report, so its errors never reach the
        /// commit report and the filter is removed instead. A filter that is not whitelisted
        /// reports into the commit report and stays in place.
        /// </summary>
        private void ValidateFilter(string className, string filter, List<string> filtersToRemove)
        {
            if (blackList.Contains(filter))
            {
                logger.WarnFormat("Not validating a filter that was previously invalid {0}\\{1}", className, filter);
                return;
            }

            IPreCommitReport subReport = report;
            if (whiteList.Contains(filter))
            {
                subReport = new PreCommitReport();
            }

            logger.DebugFormat("Validating a filter {0}\\{1}", className, filter);
            T.Self.ValidateService(MakeDetailedDescription(className, filter), 
                                   filter, loadedSystemHive, machineManifest, subReport, 3);

            if (whiteList.Contains(filter) && subReport.ContainsErrors())
            {
                filtersToRemove.Add(filter);
            }
        }

        /// <summary>
        /// Collects the failing filters of the old system; each report is discarded, so this pass
        /// reports nothing.
        /// </summary>
        private void BuildFilterBlacklist(string className, string classKeyName, string valueName)
        {
            string[] filters = GetNonEmptyValues(classKeyName, valueName);
            if (filters == null)
            {
                return;
            }

            foreach (var filter in filters)
            {
                BlackListFilter(filter);
            }
        }

        private void BlackListFilter(string filter)
        {
            IPreCommitReport filterReport = new PreCommitReport();
            T.Self.ValidateService("", filter, loadedSystemHive, machineManifest, filterReport, 3);
            if (filterReport.ContainsErrors())
            {
                blackList.Add(filter);
            }
        }

        private static string MakeDetailedDescription(string className, string filterName)
        {
            // Message 4001 receives the filter name as argument 0 and the class GUID as argument
            // 1.
            string boilerPlateString = EventCode.GetDesktopMessage(4001L);
            return String.Format(boilerPlateString, filterName, className);
        }

        private static string[] GetClassGuids(string keyPrefix)
        {
            string rawKey = PathUtils.FullPath(keyPrefix, @"\Control\Class");
            using (INativeKey classKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, rawKey, Win32Defs.RegSAM.AllAccess))
            {
                // If the Class key cannot be opened, no GUIDs are returned and the whole pass does
                // nothing.
                if (classKey == null)
                {
                    logger.WarnFormat("GetClassGuids {0} failed, skipping validation", rawKey);
                    return new string[0];
                }

                return classKey.GetSubKeyNames();
            }
        }

        /// <summary>
        /// Returns an empty array when the key cannot be opened and null when RemoveEmptyEntries
        /// receives null; both lead callers to skip the class.
        /// </summary>
        private static string[] GetNonEmptyValues(string classKeyName, string valueName)
        {
            using (INativeKey classKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, classKeyName, Win32Defs.RegSAM.AllAccess))
            {
                if (classKey == null)
                {
                    logger.WarnFormat("GetNonEmptyValues for {0} failed, skipping class", classKeyName);
                    return new string[0];
                }

                string[] values = NativeRegistryValue.AsMultiString(classKey.GetValue(valueName));
                return RemoveEmptyEntries(values);
            }
        }

        private static string[] RemoveEmptyEntries(string[] array)
        {
            if (array == null)
            {
                return null;
            }

            List<string> list = new List<string>(array);
            list.RemoveAll(String.IsNullOrEmpty);
            return list.ToArray();
        }

        /// <summary>
        /// Writes the remaining list back as a multi-string value under the same name, replacing
        /// the old value.
        /// </summary>
        private static void SetValue(string classKeyName, string valueName, string[] values)
        {
            using (INativeKey classKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, classKeyName, Win32Defs.RegSAM.AllAccess))
            {
                classKey.SetValue(NativeRegistryValue.FromMultiString(valueName, values));
            }
        }
    }
}

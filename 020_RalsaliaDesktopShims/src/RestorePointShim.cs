/*
 * During a migration, and only when the OS version check passes, copies five registry keys into
 * the loaded merged hives. Four go under the merged system hive from SYSTEM\CurrentControlSet, and
 * one goes under the merged software hive from the software prefix. Each key is first nuked in the
 * target, then merged from the source through a sieve built for the \control suffix.
 */
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using IRegistryKeyValueEditor=Ralsalia.Desktop.Tee.IRegistryKeyValueEditor;
using PathUtils = Ralsalia.Common.PathUtils;

namespace Ralsalia.Desktop.Shims
{
    public class RestorePointShim : IOnPreCommit
    {
        private static readonly ILogger logger =
            LogFactory.GetLogger(typeof (RestorePointShim));

        #region IOnPreCommit Members

        public void OnPreCommit(CommitParameters commitParameters)
        {
            if (commitParameters.Operation != CommitOperation.Migration)
            {
                return;
            }
            if (!IsVistaOrLater())
            {
                return;
            }
            CopySppSettingsFromLocal(commitParameters);
        }

        #endregion

        private bool IsVistaOrLater()
        {
            return Ralsalia.Common.OsVersionUtils.IsVistaOrLaterAnyBitness(T.Self.GetOsVersion());
        }

        private void CopySppSettingsFromLocal(CommitParameters commitParameters)
        {
            logger.Debug("CopySppSettingsFromLocal");
            MergeKey(@"SYSTEM\CurrentControlSet", commitParameters.LoadedMergedSystemHive, @"Enum\STORAGE");
            MergeKey(@"SYSTEM\CurrentControlSet", commitParameters.LoadedMergedSystemHive, @"Control\DeviceClasses\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}");
            MergeKey(@"SYSTEM\CurrentControlSet", commitParameters.LoadedMergedSystemHive, @"services\VSS\Diag\SPP");
            MergeKey(@"SYSTEM\CurrentControlSet", commitParameters.LoadedMergedSystemHive, @"services\VSS\Diag\SystemRestore");
            MergeKey("software", commitParameters.LoadedMergedSoftwareHive, @"Microsoft\Windows NT\CurrentVersion\SPP");
        }

        /// <summary>
        /// Order matters: NukeRegistryKey runs on the target path before MergeRegistry, and the
        /// merge gets the same suffix under both prefixes. A new sieve is created for each key.
        /// </summary>
        private void MergeKey(string sourcePrefix, string targetPrefix, string suffix)
        {
            var sieve = T.Self.CreateFilterSuffixHiveSieve(@"\control");
            var diagSppKeyPath = PathUtils.FullPath(targetPrefix, suffix);

            T.Self.NukeRegistryKey(diagSppKeyPath);
            T.Self.MergeRegistry(sourcePrefix, targetPrefix, suffix, sieve);
        }
    }
}

using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// GroupPolicy shim flow:
    ///
    /// 1. RSOP cache:
    /// Nuke the RSOP cache key in the merged software hive
    ///
    /// 2. GPSVC IsolateGpsvc
    /// Decrease gpsvc service type to HOSTED_SINGLE so it will be isolated and wont load the user mode gpupdate.
    /// We do this only for Win8 and above
    ///
    /// 3. restore of gpsvc isolation at after boot :
    /// On normal operation gpsvc is always a shared service (in svchost.exe). When Mirage is engaged - we decrease gpsvc
    /// to a HOSTED_SINGLE service, so it will be hosted by it's own svchost.
    /// At startup - we restore the gpsvc to it's original type.
    /// </summary>
    public class GroupPolicyShim : IOnPreCommit, IOnStartup
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(GroupPolicyShim));

        /// <summary>
        /// 0x10 is the SERVICE_WIN32_OWN_PROCESS service type, under which the service runs in its
        /// own svchost.
        /// </summary>
        const int SingleHostedServiceType = 0x10;

        private CommitParameters commitParameters;

        public void OnPreCommit(CommitParameters commitParameters)
        {
            this.commitParameters = commitParameters;
            if (!IsRelevantOperation())
            {
                return;
            }
            // Runs on both a full commit and a revert, so the cached policy results in the merged
            // hive are always cleared.
            NukeRsopCache();
            IsolateGpsvcIfNeeded();
        }

        private bool IsRelevantOperation()
        {
            return commitParameters.Operation == CommitOperation.DownloadImage || commitParameters.Operation == CommitOperation.Restore;
        }

        private void NukeRsopCache()
        {
            logger.Debug("Nuking RSOP cache key");
            string rsopKeyPath = PathUtils.FullPath(commitParameters.LoadedMergedSoftwareHive, "Microsoft\\Windows\\CurrentVersion\\Group Policy");
            T.Self.NukeRegistryKey(rsopKeyPath);
        }

        private void IsolateGpsvcIfNeeded()
        {
            OSVersion osVersion = T.Self.GetOsFamilyVersion(commitParameters.LoadedMergedSoftwareHive);
            if (!OsVersionUtils.IsWin8OrLaterAnyBitness(osVersion))
            {
                return;
            }
            string gpsvcServiceKeyPath = PathUtils.FullPath(commitParameters.LoadedMergedSystemHive, "\\Services", "gpsvc");
            if (!KeyExist(gpsvcServiceKeyPath))
            {
                logger.DebugFormat("Key {0} doesn't exist, do nothing", gpsvcServiceKeyPath);
                return;
            }
            NativeRegistryValue value = NativeRegistryValue.FromDword("Type", SingleHostedServiceType);
            // The old Type value is saved first so that RestoreRegistryValue at startup can put it
            // back.
            T.Self.SetRegistryValueWithBackup(Win32Defs.HKEY_LOCAL_MACHINE, gpsvcServiceKeyPath, value);
        }

        public void OnStartup(IStartupReport startupReport)
        {
            // Runs on every startup, whether or not an isolation was made; the restore is only
            // attempted when the gpsvc key exists.
            RestoreGpsvcTypeValueIfExist();
        }

        private static void RestoreGpsvcTypeValueIfExist()
        {
            // Reads the live CurrentControlSet, not the merged hive that was changed before the
            // commit.
            string gpsvcServicesKeyPath = PathUtils.FullPath("SYSTEM\\CurrentControlSet\\Services", "gpsvc");
            using (INativeKey gpsvcServiceKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, gpsvcServicesKeyPath, Win32Defs.RegSAM.AllAccess))
            {
                if (gpsvcServiceKey == null)
                {
                    logger.Debug("Service key for gpsvc doesn't exist, doing nothing");
                    return;
                }
                T.Self.RestoreRegistryValue(gpsvcServiceKey, "Type");
            }
        }

        private static bool KeyExist(string keyPath)
        {
            // The key is opened with full access only to check that it exists; a key that cannot
            // be opened is treated the same as a missing key.
            using (INativeKey regKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.AllAccess))
            {
                return regKey != null;
            }
        }
    }
}

/*
 * Raises the PnP InstallTimeout in the future system's registry before a commit and restores the
 * saved value at the next startup. OnPreCommit writes the value under the DeviceInstall settings
 * policy key of the merged software hive through a setter that keeps a backup. OnStartup asks for
 * that backup to be restored under the "software" hive. Both hooks skip XP hives, and failures are
 * logged and swallowed, so neither can stop a commit or startup.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class PnpTimeoutShim : IOnPreCommit, IOnStartup
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (PnpTimeoutShim)); 
        public void OnPreCommit(CommitParameters commitParameters)
        {
            if (T.Self.IsXpHive(commitParameters.LoadedMergedSoftwareHive))
            {
                logger.DebugFormat("Future OS is XP, doing nothing");
                return;
            }

            SetIncreasedTimeout(commitParameters.LoadedMergedSoftwareHive);
        }

        public void OnStartup(IStartupReport startupReport)
        {
            if (T.Self.IsXpHive("software"))
            {
                logger.DebugFormat("OS is XP, no need to restore PnP timeout value");
                return;
            }

            RestoreOriginalTimeout();
        }

        private static void RestoreOriginalTimeout()
        {
            try
            {
                // A missing backup or any other exception counts as nothing to restore and is
                // logged only at debug level.
                UnsafeRestoreOriginalTimeout("\\Policies\\Microsoft\\Windows\\DeviceInstall\\Settings");
            }
            catch
            {
                logger.DebugFormat("PnP timeout registry value wasn't restored (probably no backup exists)");
            }
        }

        private static void UnsafeRestoreOriginalTimeout(string key)
        {
            T.Self.RestoreRegistryValue(Win32Defs.HKEY_LOCAL_MACHINE, PathUtils.FullPath("software", key), "InstallTimeout");
        }

        private static void SetIncreasedTimeout(string futureHive)
        {
            try
            {
                UnsafeSetIncreasedTimeout("\\Policies\\Microsoft\\Windows\\DeviceInstall\\Settings", futureHive);
            }
            catch(Exception ex)
            {
                logger.WarnFormat("Failed to set PnP timeout registry value: {0}", ex.Message);
            }
        }

        private static void UnsafeSetIncreasedTimeout(string key, string futureSoftwareHive)
        {
            // Cast to uint for the DWORD value; the unchecked cast turns a configured -1 into
            // 4294967295.
            var timeout = (uint)T.Self.GetConfiguration().GetConfigInt("pnpWindowsNonXpTimeoutSeconds");

            var backedUpKey = PathUtils.FullPath(futureSoftwareHive, key);
            var value = NativeRegistryValue.FromDword("InstallTimeout", timeout);

            // The backup kept by this call is what RestoreOriginalTimeout later reads back.
            T.Self.SetRegistryValueWithBackup(Win32Defs.HKEY_LOCAL_MACHINE, backedUpKey, value);
        }
    }
}

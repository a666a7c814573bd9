/*
 * Resets a management client's state around image commits, in two phases. OnPreCommit, on a
 * migration, undoes the pending after-boot move of SMSCFG.ini and deletes the SMS certificates key
 * in the merged software hive. On any image operation it writes NeedSccmReset into the merged
 * hive's volatile configuration. OnStartup reads that flag, invokes ResetPolicy on the SMS_Client
 * WMI class, calls the client ID reset in ccmid.dll and then clears the flag. The static
 * windowsDir is set at the start of both entry points and read by the path helpers, so those
 * helpers are valid only after one of them has run.
 */
using System.Management;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;
using static Ralsalia.Desktop.Common.UtilityWrapper;
using Ralsalia.Common;

namespace Ralsalia.Desktop.Shims
{
    public class SccmResetShim : IOnPreCommit, IOnStartup
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SccmResetShim));
        private static string windowsDir;

        public void OnPreCommit(CommitParameters commitParameters)
        {
            // windowsDir must be filled before ResetSccmOnMigration, because
            // UndoSccmConfigFileMove builds the SMSCFG.ini path from it.
            windowsDir = T.Self.GetPathLore().GetPath(SpecialPath.WindowsDir);

            // Migration also counts for the image check below, so a migration both undoes the config
            // file move and marks the reset.
            if (commitParameters.Operation == CommitOperation.Migration)
                ResetSccmOnMigration(commitParameters);

            if (!commitParameters.IsImageOperation())
                return;

            // The flag is written under the merged software hive prefix, not through the default
            // volatile configuration that OnStartup later reads and clears.
            MarkNeedSccmReset(commitParameters.LoadedMergedSoftwareHive);
        }

        private static void ResetSccmOnMigration(CommitParameters commitParameters)
        {
            // Neither step catches exceptions, so a failure in either leaves OnPreCommit before
            // the NeedSccmReset flag is set.
            UndoSccmConfigFileMove(commitParameters);
            NukeSccmCertificatesRegistryKey(commitParameters);
        }

        private static void NukeSccmCertificatesRegistryKey(CommitParameters commitParameters)
        {
            string keyPath = PathUtils.FullPath(
                commitParameters.LoadedMergedSoftwareHive,
                @"Microsoft\SystemCertificates\SMS\Certificates");

            T.Self.NukeRegistryKey(keyPath);
        }

        private static void UndoSccmConfigFileMove(CommitParameters commitParameters)
        {
            string smsCfgPath = PathUtils.FullPath(windowsDir, "SMSCFG.ini");
            commitParameters.PivotDrafter.UndoMoveFileAfterBoot(smsCfgPath);
        }

        private static void MarkNeedSccmReset(string prefix)
        {
            T.Self.SetVolatileConfigurationBoolValue(
                "NeedSccmReset",
                true,
                prefix);
        }

        public void OnStartup(IStartupReport startupReport)
        {
            windowsDir = T.Self.GetPathLore().GetPath(SpecialPath.WindowsDir);
            var volatileConfiguration = T.Self.GetVolatileConfiguration();
            if (!volatileConfiguration.GetBoolValue("NeedSccmReset", false))
                return;

            // Both calls swallow their own exceptions, so the flag is cleared after one attempt
            // even when a reset fails. The policy reset always runs before the client ID reset.
            SafeResetSccm();
            SafeResetSccmId();
            volatileConfiguration.SetBoolValue("NeedSccmReset", false);
        }

        private void SafeResetSccmId()
        {
            try
            {
                ResetSccmId();
            }
            catch (System.Exception e)
            {
                logger.WarnFormat("Failed to reset SCCM Client Id, error: {0}", e);
            }
        }

        private void ResetSccmId()
        {
            // Resolves to windowsDir\ccm\ccmid.dll; for example, C:\Windows gives
            // C:\Windows\ccm\ccmid.dll.
            string ccmIdPath = SccmDllPath();
            // A missing DLL counts as nothing to reset and is logged at trace level, not as a
            // failure.
            if (!T.Self.GetWin32FileSystem().FileExists(ccmIdPath))
            {
                logger.TraceFormat("Skipping SCCM Client ID reset, path does not exist path={0}", ccmIdPath);
                return;
            }
            CallResetSccmIdApi(ccmIdPath);
        }

        private static string SccmDllPath()
        {
            return PathUtils.FullPath(
                windowsDir,
                "ccm",
                "ccmid.dll");
        }

        private static void CallResetSccmIdApi(string dllPath)
        {
            logger.InfoFormat("Resetting SCCM Client ID path={0}", dllPath);
            int result;
            uint err = T.Self.ResetSccmClientId(dllPath, out result);
            // A non-zero err is logged together with the out result and returns without throwing,
            // so SafeResetSccmId sees no failure.
            if (err != 0)
            {
                logger.WarnFormat("Resetting SCCM Client ID failed error={0} result={1}", err, result);
                return;
            }
            logger.DebugFormat("Resetting SCCM Client ID finished result={0}", result);
        }

        private static void SafeResetSccm()
        {
            try
            {
                ResetSccm();
            }
            catch (ManagementException e)
            {
                // InvalidNamespace means the root\ccm namespace is not present, and it is logged
                // only at trace level. Any other WMI or general error is a warning. No exception
                // reaches OnStartup.
                if (e.ErrorCode == ManagementStatus.InvalidNamespace)
                    logger.TraceFormat("No SCCM namespace");
                else
                    logger.WarnFormat("Failed to Reset Sccm Client, error: {0}", e);
            }
            catch (System.Exception e)
            {
                logger.WarnFormat("Failed to Reset Sccm Client, error: {0}", e);
            }
        }

        private static void ResetSccm()
        {
            logger.Info("Resetting Sccm Client policy");
            // A missing root\ccm namespace surfaces as a ManagementException, which SafeResetSccm
            // handles.
            IManagementClass smsClient =
                T.Self.CreateManagementClass(@"\\localhost\root\ccm", "SMS_Client");
            object[] parameters = new object[] { 1 };
            smsClient.InvokeMethod("ResetPolicy", parameters);
        }
    }
}
